/*
 * Service contract in four groups: register items with their types, tags, people, history and
 * comments; projects, including a delete that first reports its impact; the tasks of a project,
 * optionally for one plan; and progress settings and captures. Writes take the acting user's name,
 * and creating a project also takes that user's id.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>The registers, their projects, plans and progress charts, with their rules.</summary>
public interface IRegisterService
{
    Task<List<RegisterTypeDto>> GetTypesAsync(CancellationToken ct = default);
    /// <summary>
    /// The types filter arrives as one string, not a list, next to a single tag and the includeBlue
    /// flag.
    /// </summary>
    Task<List<RegisterItemDto>> GetItemsAsync(string tag, string types, bool includeBlue, CancellationToken ct = default);
    Task<RegisterItemDto> GetItemAsync(int id, CancellationToken ct = default);
    Task<List<RegisterTagDto>> GetTagsAsync(CancellationToken ct = default);
    Task<List<string>> GetPeopleAsync(CancellationToken ct = default);
    Task<RegisterItemDto> CreateAsync(RegisterItemEdit edit, string authUser, CancellationToken ct = default);
    Task<RegisterItemDto> UpdateAsync(int id, RegisterItemEdit edit, string authUser, CancellationToken ct = default);
    Task DeleteAsync(int id, CancellationToken ct = default);
    Task<List<RegisterHistoryDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    Task<RegisterHistoryDto> AddCommentAsync(int id, string comment, string authUser, CancellationToken ct = default);

    Task<List<ProjectDto>> GetProjectsAsync(CancellationToken ct = default);
    Task<ProjectDto> GetProjectForDashboardAsync(int dashboardId, CancellationToken ct = default);
    Task<ProjectDto> UpdateProjectAsync(int id, ProjectEdit edit, string authUser, CancellationToken ct = default);
    Task<ProjectDto> CreateProjectAsync(ProjectCreateRequest req, string authUser, string authUserId, CancellationToken ct = default);
    Task<ProjectDto> RenameProjectAsync(int id, ProjectRenameRequest req, string authUser, CancellationToken ct = default);
    /// <summary>
    /// Returns the same impact shape as DeleteProjectAsync, so a caller can show what a delete
    /// would affect before confirming it.
    /// </summary>
    Task<ProjectDeleteImpactDto> GetProjectDeleteImpactAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Takes a confirm string along with the id and reports the impact of the delete in its result.
    /// </summary>
    Task<ProjectDeleteImpactDto> DeleteProjectAsync(int id, string confirm, string authUser, CancellationToken ct = default);

    /// <summary>
    /// A null plan id is the default, so the plan filter is optional.
    /// </summary>
    Task<List<ProjectTaskDto>> GetTasksAsync(int projectId, string? planId = null, CancellationToken ct = default);
    Task<ProjectTaskDto> CreateTaskAsync(int projectId, ProjectTaskEdit edit, string authUser, CancellationToken ct = default);
    Task<ProjectTaskDto> UpdateTaskAsync(int taskId, ProjectTaskEdit edit, string authUser, CancellationToken ct = default);
    Task DeleteTaskAsync(int taskId, string authUser, CancellationToken ct = default);
    /// <summary>
    /// Receives the task ids of one plan of one project in the wanted order and returns the
    /// resulting task list.
    /// </summary>
    Task<List<ProjectTaskDto>> ReorderTasksAsync(int projectId, string planId, IReadOnlyList<int> taskIds, string authUser, CancellationToken ct = default);

    Task<ProjectDto> SetProgressAsync(int projectId, ProjectProgressSettings settings, string authUser, CancellationToken ct = default);
    /// <summary>
    /// Names one item of the project by its uuid string and records who captured it.
    /// </summary>
    Task<ProgressCaptureResultDto> CaptureProgressAsync(int projectId, string itemUuid, string authUser, CancellationToken ct = default);
}
