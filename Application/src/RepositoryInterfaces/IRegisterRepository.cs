/*
 * Covers four areas: register items with their types, tags, people and history; projects, found by
 * id or by dashboard; a project's tasks, optionally per plan; and progress, with dates, targets
 * and lines. Writes take the author, creates add a history note, and updates pass the list of
 * changes made.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>The register's entries, projects, plans and progress figures.</summary>
public interface IRegisterRepository
{
    Task<List<RegisterTypeDto>> GetTypesAsync(CancellationToken ct = default);
    /// <summary>
    /// tag is nullable but types is not, so a caller passes an empty collection rather than null.
    /// </summary>
    Task<List<RegisterItemDto>> GetItemsAsync(string? tag, IReadOnlyCollection<string> types, bool includeBlue, CancellationToken ct = default);
    Task<RegisterItemDto?> GetItemAsync(int id, CancellationToken ct = default);
    Task<List<RegisterTagDto>> GetTagsAsync(CancellationToken ct = default);
    Task<List<string>> GetPeopleAsync(CancellationToken ct = default);
    Task<string> GetDisplayNameAsync(string authUser, CancellationToken ct = default);
    Task<int> CreateAsync(RegisterItemDto item, string author, string historyNote, CancellationToken ct = default);
    Task<bool> UpdateAsync(RegisterItemDto item, string author, IReadOnlyList<string> changes, CancellationToken ct = default);
    Task<bool> DeleteAsync(int id, CancellationToken ct = default);
    Task<List<RegisterHistoryDto>> GetHistoryAsync(int id, CancellationToken ct = default);
    /// <summary>
    /// Returns the history entry it adds, the same type that GetHistoryAsync lists.
    /// </summary>
    Task<RegisterHistoryDto> AddCommentAsync(int id, string author, string comment, CancellationToken ct = default);

    Task<List<ProjectDto>> GetProjectsAsync(CancellationToken ct = default);
    Task<ProjectDto?> GetProjectByDashboardAsync(int dashboardId, CancellationToken ct = default);
    Task<ProjectDto?> GetProjectAsync(int id, CancellationToken ct = default);
    Task<bool> UpdateProjectAsync(ProjectDto project, string author, IReadOnlyList<string> changes, CancellationToken ct = default);
    /// <summary>
    /// Create returns a non-nullable project, while rename may return null, as may the lookups by
    /// id and by dashboard.
    /// </summary>
    Task<ProjectDto> CreateProjectAsync(string name, string tag, string author, CancellationToken ct = default);
    Task<ProjectDto?> RenameProjectAsync(int id, string name, string tag, string author, IReadOnlyList<string> changes, CancellationToken ct = default);
    /// <summary>
    /// Delete impact and delete share one nullable result type, so a caller can show the impact
    /// before deleting and the delete reports it in the same form.
    /// </summary>
    Task<ProjectDeleteImpactDto?> GetProjectDeleteImpactAsync(int id, CancellationToken ct = default);
    Task<ProjectDeleteImpactDto?> DeleteProjectAsync(int id, CancellationToken ct = default);

    /// <summary>A project's tasks in order: all of them with no plan id, else that plan's.</summary>
    Task<List<ProjectTaskDto>> GetTasksAsync(int projectId, string? planId = null, CancellationToken ct = default);
    Task<ProjectTaskDto?> GetTaskAsync(int taskId, CancellationToken ct = default);
    /// <summary>
    /// order has the same shape as ReorderTasksAsync's taskIds, a list of int; both order and
    /// ownLine are optional.
    /// </summary>
    Task<int> CreateTaskAsync(ProjectTaskDto task, string author, string historyNote, IReadOnlyList<int>? order = null, CancellationToken ct = default);
    Task<bool> UpdateTaskAsync(ProjectTaskDto task, string author, IReadOnlyList<string> changes, IReadOnlyList<int>? order = null, int? ownLine = null, CancellationToken ct = default);
    Task<bool> DeleteTaskAsync(ProjectTaskDto task, string author, string historyNote, int? ownLine = null, CancellationToken ct = default);
    Task ReorderTasksAsync(int projectId, IReadOnlyList<int> taskIds, string author, CancellationToken ct = default);

    /// <summary>
    /// Dates and targets are all optional; the lines go in as one JSON string, and
    /// GetProgressLinesJsonAsync returns a string per project.
    /// </summary>
    Task SetProgressAsync(int projectId, DateOnly? start, DateOnly? end, decimal? targetFrom, decimal? targetTo,
        string linesJson, string author, IReadOnlyList<string> changes, CancellationToken ct = default);
    Task<string> GetProgressLinesJsonAsync(int projectId, CancellationToken ct = default);
    /// <summary>
    /// Item data is found by dashboard and item uuid; GetFirstProgressItemDataAsync needs only the
    /// dashboard.
    /// </summary>
    Task<string> GetProgressItemDataAsync(int dashboardId, string itemUuid, CancellationToken ct = default);
    Task<string> GetFirstProgressItemDataAsync(int dashboardId, CancellationToken ct = default);
    /// <summary>Each collection's name and its class's name, by collection id.</summary>
    Task<Dictionary<int, (string Name, string Class)>> GetCollectionNamesAsync(IReadOnlyCollection<int> collectionIds, CancellationToken ct = default);
    /// <summary>
    /// Each line pairs a collection id, of the kind GetCollectionNamesAsync takes, with a label,
    /// and the result is a list of capture values.
    /// </summary>
    Task<List<ProgressCaptureValueDto>> CaptureProgressAsync(int projectId, IReadOnlyList<(int CollectionId, string Label)> lines, string author, CancellationToken ct = default);
}
