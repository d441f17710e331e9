using Application.Dashboards;
using Application.Dtos;
using Application.Register;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>The rules behind the registers, above the data access.</summary>
/// <remarks>
/// The lengths are enforced here: the request is checked before the
/// database is asked, so a bad value is refused before it is stored.
/// </remarks>
public sealed class RegisterService : IRegisterService
{
    private const int MaxTag = 40;
    private const int MaxTitle = 200;
    private const int MaxShort = 200;
    private const int MaxExternalId = 100;
    private const int MaxLong = 8000;
    private const int MaxComment = 4000;
    private const int MaxProjectName = 100;
    private const int MaxKeyMessage = 2000;
    private const int MaxTaskName = 200;
    private const int MaxLineLabel = 100;

    public static readonly IReadOnlyList<string> BragValues = new[] { "BLUE", "RED", "AMBER", "GREEN" };

    private readonly IRegisterRepository _repo;
    private readonly IMenuRepository _menu;
    private readonly ILogger<RegisterService> _log;

    public RegisterService(IRegisterRepository repo, IMenuRepository menu, ILogger<RegisterService> log)
    {
        _repo = repo;
        _menu = menu;
        _log = log;
    }

    public Task<List<RegisterTypeDto>> GetTypesAsync(CancellationToken ct = default)
        => _repo.GetTypesAsync(ct);

    public Task<List<RegisterItemDto>> GetItemsAsync(string tag, string types, bool includeBlue, CancellationToken ct = default)
    {
        // A null list means no types. The list is split on commas, with entries trimmed, blanks
        // dropped, case-insensitive duplicates removed, and at most 50 kept. For example, " Risk,
        // risk ,,Issue" becomes ["Risk", "Issue"].
        var selected = (types ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
        return _repo.GetItemsAsync((tag ?? "").Trim(), selected, includeBlue, ct);
    }

    public async Task<RegisterItemDto> GetItemAsync(int id, CancellationToken ct = default)
        => await _repo.GetItemAsync(id, ct) ?? throw new KeyNotFoundException();

    public Task<List<RegisterTagDto>> GetTagsAsync(CancellationToken ct = default)
        => _repo.GetTagsAsync(ct);

    public Task<List<string>> GetPeopleAsync(CancellationToken ct = default)
        => _repo.GetPeopleAsync(ct);

    public async Task<RegisterItemDto> CreateAsync(RegisterItemEdit edit, string authUser, CancellationToken ct = default)
    {
        var types = await _repo.GetTypesAsync(ct);
        // No current type is passed, so an inactive type is refused for a new record.
        var type = ChooseType(types, edit.Type, current: null);

        // The default owner is the person signed in, so a row is never left
        // without one by someone filling the form in.
        var owner = Text(edit.Owner, "Owner", MaxShort);

        var item = new RegisterItemDto
        {
            Type = type.Name,
            Tag = Tag(edit.Tag),
            Title = Required(edit.Title, "Title", MaxTitle),
            Description = Text(edit.Description, "Description", MaxLong),
            Owner = owner.Length > 0 ? owner : await _repo.GetDisplayNameAsync(authUser, ct),
            // A new record comes in green unless the brag says otherwise; and
            // while a type has a closing field, the rating tracks whatever
            // that field holds rather than being asked for as well.
            Brag = string.IsNullOrWhiteSpace(edit.Brag) ? "GREEN" : Brag(edit.Brag),
            ExternalId = Text(edit.ExternalId, "External ID", MaxExternalId),
            Metadata = RegisterFields.Merge(Fields(type), null, edit.Metadata),
        };
        if (edit.Brag is null)
            item.Brag = BragAfterClosingField(Fields(type), old: null, item);

        // The history line reports the rating after the closing-field rule has run, not the one
        // that was sent.
        var id = await _repo.CreateAsync(item, authUser, $"Created as {item.Type}, {item.Brag}.", ct);
        return await GetItemAsync(id, ct);
    }

    public async Task<RegisterItemDto> UpdateAsync(int id, RegisterItemEdit edit, string authUser, CancellationToken ct = default)
    {
        var old = await GetItemAsync(id, ct);

        var types = await _repo.GetTypesAsync(ct);
        // When the type is omitted, the record's own type is looked up. If that type is no longer
        // in the list, the name is kept but there is no schema, so no field is merged or
        // described.
        var type = edit.Type is null
            ? types.FirstOrDefault(t => Same(t.Name, old.Type))
            : ChooseType(types, edit.Type, old.Type);

        // A null field keeps the stored value. An empty one is trimmed and clears it, except the
        // title, which cannot be blank.
        var next = new RegisterItemDto
        {
            Id = old.Id,
            Type = type?.Name ?? old.Type,
            Tag = edit.Tag is null ? old.Tag : Tag(edit.Tag),
            Title = edit.Title is null ? old.Title : Required(edit.Title, "Title", MaxTitle),
            Description = edit.Description is null ? old.Description : Text(edit.Description, "Description", MaxLong),
            Owner = edit.Owner is null ? old.Owner : Text(edit.Owner, "Owner", MaxShort),
            Brag = edit.Brag is null ? old.Brag : Brag(edit.Brag),
            ExternalId = edit.ExternalId is null ? old.ExternalId : Text(edit.ExternalId, "External ID", MaxExternalId),
        };
        var fields = type is not null ? Fields(type) : Array.Empty<RegisterField>();
        next.Metadata = RegisterFields.Merge(fields, old.Metadata, edit.Metadata);
        // The closing-field rule only applies when no rating is sent; an explicit rating always
        // wins.
        if (edit.Brag is null)
            next.Brag = BragAfterClosingField(fields, old, next);

        var changes = Describe(old, next, fields);
        // An edit that changes nothing writes nothing, so no history row is added.
        if (changes.Count == 0) return old;

        // False here means the row went away between the read above and this write.
        if (!await _repo.UpdateAsync(next, authUser, changes, ct))
            throw new KeyNotFoundException();
        return await GetItemAsync(id, ct);
    }

    /// <summary>What a save does to a type's rating, when none is asked for.</summary>
    /// <remarks>
    /// While the type's closing field holds something, the record is done and is
    /// rated <c>BLUE</c>; once it is cleared a <c>BLUE</c> record reopens as
    /// <c>GREEN</c>. Any other rating is kept when the field is cleared.
    /// </remarks>
    public static string BragAfterClosingField(
        IReadOnlyList<RegisterField> fields, RegisterItemDto? old, RegisterItemDto next)
    {
        // Only the first field marked as closing counts.
        var closing = fields.FirstOrDefault(f => f.Closes);
        if (closing is null) return next.Brag;    // the type has no lifecycle to track

        // A new record has no old state, so filling the closing field on create rates it BLUE.
        var wasClosed = old is not null && RegisterFields.Display(closing, old.Metadata[closing.Key]).Length > 0;
        var isClosed = RegisterFields.Display(closing, next.Metadata[closing.Key]).Length > 0;

        if (isClosed && !wasClosed) return "BLUE";
        // For example, clearing the closing field on a RED record leaves it RED, while a BLUE one
        // becomes GREEN.
        if (wasClosed && !isClosed && next.Brag == "BLUE") return "GREEN";
        return next.Brag;
    }

    /// <summary>The plain statements for what an edit changed.</summary>
    public static List<string> Describe(
        RegisterItemDto old, RegisterItemDto next, IReadOnlyList<RegisterField> fields)
    {
        var lines = new List<string>();
        void Short(string label, string a, string b)
        {
            // The comparison is ordinal, so a change of case alone is recorded.
            if (!string.Equals(a, b, StringComparison.Ordinal))
                lines.Add($"{label}: {Shown(a)} to {Shown(b)}");
        }

        Short("Type", old.Type, next.Type);
        Short("Register tag", old.Tag, next.Tag);
        Short("Title", old.Title, next.Title);
        // Only the fact of the change is logged, because a description can run to 8000 characters.
        if (!string.Equals(old.Description, next.Description, StringComparison.Ordinal))
            lines.Add("Description changed");
        Short("Owner", old.Owner, next.Owner);
        Short("BRAG", old.Brag, next.Brag);
        Short("External ID", old.ExternalId, next.ExternalId);

        foreach (var f in fields)
        {
            var a = RegisterFields.Display(f, old.Metadata[f.Key]);
            var b = RegisterFields.Display(f, next.Metadata[f.Key]);
            if (!string.Equals(a, b, StringComparison.Ordinal))
                lines.Add(f.Multiline ? $"{f.Label} changed" : $"{f.Label}: {Shown(a)} to {Shown(b)}");
        }
        return lines;
    }

    private static string Shown(string s) => s.Length == 0 ? "(blank)" : s;

    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        if (!await _repo.DeleteAsync(id, ct)) throw new KeyNotFoundException();
    }

    public async Task<List<RegisterHistoryDto>> GetHistoryAsync(int id, CancellationToken ct = default)
    {
        await GetItemAsync(id, ct);    // an unknown item is a 404, not an empty list
        return await _repo.GetHistoryAsync(id, ct);
    }

    public async Task<RegisterHistoryDto> AddCommentAsync(int id, string comment, string authUser, CancellationToken ct = default)
    {
        var text = Required(comment, "Comment", MaxComment);
        // The text is checked before the item is looked up, so a blank comment on an unknown item
        // is refused as invalid rather than as a 404.
        await GetItemAsync(id, ct);
        return await _repo.AddCommentAsync(id, authUser, text, ct);
    }

    public Task<List<ProjectDto>> GetProjectsAsync(CancellationToken ct = default)
        => _repo.GetProjectsAsync(ct);

    /// <summary>The project whose dashboard this is.</summary>
    public async Task<ProjectDto> GetProjectForDashboardAsync(int dashboardId, CancellationToken ct = default)
        => await WithProgressLinesAsync(
               await _repo.GetProjectByDashboardAsync(dashboardId, ct) ?? throw new KeyNotFoundException(), ct);

    private async Task<ProjectDto> GetDashboardProjectAsync(int id, CancellationToken ct)
        => await WithProgressLinesAsync(
               await _repo.GetProjectAsync(id, ct) ?? throw new KeyNotFoundException(), ct);

    /// <summary>
    /// The collections the progress chart counts, with each one's name and
    /// class: the project's own chosen lines if there are any, otherwise those
    /// of the dashboard's first progress chart. Empty when none do.
    /// </summary>
    /// <remarks>
    /// The dashboard's chart is not read when the project has lines of its own.
    /// </remarks>
    private async Task<ProjectDto> WithProgressLinesAsync(ProjectDto project, CancellationToken ct)
    {
        var lines = DashboardProgress.ReadLines(
            await _repo.GetProgressLinesJsonAsync(project.Id, ct));
        // A non-null list counts as chosen even when it is empty, and in that case the dashboard's
        // chart is not consulted.
        project.ProgressLinesChosen = lines is not null;

        if (lines is null && project.DashboardId is { } dashboard)
        {
            var data = await _repo.GetFirstProgressItemDataAsync(dashboard, ct);
            if (data is not null)
                lines = DashboardProgress.Read(data).Feeds
                    .Where(l => l.CollectionId is not null).ToList();
        }
        lines ??= new List<ProgressFeed>();

        var names = await _repo.GetCollectionNamesAsync(
            lines.Where(l => l.CollectionId is not null).Select(l => l.CollectionId!.Value).Distinct().ToList(), ct);

        // A collection missing from the lookup shows a blank name and class rather than failing.
        project.ProgressLines = lines.Where(l => l.CollectionId is not null).Select(l => new ProgressLineDto
        {
            CollectionId = l.CollectionId!.Value,
            Label = l.Label,
            Collection = names.TryGetValue(l.CollectionId.Value, out var c) ? c.Name : "",
            ClassName = names.TryGetValue(l.CollectionId.Value, out var n) ? n.Class : "",
        }).ToList();
        return project;
    }

    /// <summary>Change a project's status or project report.</summary>
    /// <remarks>
    /// The status must be one of the four BRAG values; the key message is the
    /// report's free text, trimmed and limited in length.
    /// </remarks>
    public async Task<ProjectDto> UpdateProjectAsync(int id, ProjectEdit edit, string authUser, CancellationToken ct = default)
    {
        var old = await _repo.GetProjectAsync(id, ct) ?? throw new KeyNotFoundException();

        // Only the id, status and key message are carried; other project fields are not part of
        // this edit.
        var next = new ProjectDto
        {
            Id = old.Id,
            Brag = edit.Brag is null ? old.Brag : Brag(edit.Brag),
            KeyMessage = edit.KeyMessage is null ? old.KeyMessage : Text(edit.KeyMessage, "The key message", MaxKeyMessage),
        };
        var changes = DescribeProject(old, next);
        // The lines are filled in so the result has the same shape as after a save.
        if (changes.Count == 0) return await WithProgressLinesAsync(old, ct);    // nothing to write

        if (!await _repo.UpdateProjectAsync(next, authUser, changes, ct))
            throw new KeyNotFoundException();
        return await GetDashboardProjectAsync(id, ct);
    }

    /// <summary>The plain statements for what changes an edit made to a project.</summary>
    /// <remarks>
    /// The key message is shown as its plain text, cut short after 300
    /// characters: this line is what lands in the change log, and a report can
    /// run to several rich paragraphs.
    /// </remarks>
    public static List<string> DescribeProject(ProjectDto old, ProjectDto next)
    {
        var lines = new List<string>();
        if (!string.Equals(old.Brag, next.Brag, StringComparison.Ordinal))
            lines.Add($"Status: {Shown(old.Brag)} to {Shown(next.Brag)}");
        if (!string.Equals(old.KeyMessage, next.KeyMessage, StringComparison.Ordinal))
        {
            // The 300-character cut counts plain-text characters. A message whose markup holds no
            // text is logged as cleared.
            var message = FormattedText.ToPlain(next.KeyMessage);
            lines.Add(message.Length == 0
                ? "Key message cleared"
                : "Key message: " + (message.Length > 300 ? message[..300] + "..." : message));
        }
        return lines;
    }

    /// <summary>Open a new project and pin its dashboard for the person who opened it.</summary>
    /// <remarks>A failure to pin is logged and does not undo the project.</remarks>
    public async Task<ProjectDto> CreateProjectAsync(ProjectCreateRequest req, string authUser, string authUserId, CancellationToken ct = default)
    {
        var name = Required(req.Name, "The project name", MaxProjectName);
        var tag = ProjectTag(req.Tag);
        // The project is saved before the pin, so a pin failure cannot stop it.
        var project = await _repo.CreateProjectAsync(name, tag, authUser, ct);

        try
        {
            await _menu.SetPagePinAsync(authUserId, name, "/dashboard/" + project.Reference, pinned: true, ct: ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The project exists; only its pin failed.
            _log.LogWarning(e, "Project {Id} ({Tag}) was created but its dashboard was not pinned for {User}.",
                project.Id, tag, authUserId);
        }
        return project;
    }

    /// <summary>Rename a project: its name and, separately, its short name.</summary>
    public async Task<ProjectDto> RenameProjectAsync(int id, ProjectRenameRequest req, string authUser, CancellationToken ct = default)
    {
        // An unknown project is a 404 even when the new name is also invalid.
        var old = await _repo.GetProjectAsync(id, ct)
            ?? throw new KeyNotFoundException();
        var name = Required(req.Name, "The project name", MaxProjectName);
        var tag = ProjectTag(req.Tag);

        var changes = DescribeRename(old, name, tag);
        if (changes.Count == 0) return old;     // nothing changed; no save, no log line

        var renamed = await _repo.RenameProjectAsync(id, name, tag, authUser, changes, ct)
            ?? throw new KeyNotFoundException();

        // The log line is written only after the repository confirms the rename.
        _log.LogInformation("Project {Id} renamed by {User}: {Changes}", id, authUser, string.Join("; ", changes));
        return renamed;
    }

    /// <summary>The plain statements for what a rename changes.</summary>
    public static List<string> DescribeRename(ProjectDto old, string name, string tag)
    {
        var changes = new List<string>();
        if (!string.Equals(old.Name, name, StringComparison.Ordinal))
            changes.Add(ProjectTemplate.NameChangeLine(name, old.Name));
        if (!string.Equals(old.Tag, tag, StringComparison.Ordinal))
            changes.Add($"Short name: {tag} (was {old.Tag})");
        return changes;
    }

    /// <summary>What deleting a project would take with it.</summary>
    public async Task<ProjectDeleteImpactDto> GetProjectDeleteImpactAsync(int id, CancellationToken ct = default)
        => await _repo.GetProjectDeleteImpactAsync(id, ct) ?? throw new KeyNotFoundException();

    /// <summary>Delete a project for good.</summary>
    /// <remarks>
    /// The short name typed in the dialog has to match the project's, so
    /// dismissing the prompt deletes nothing. See
    /// <see cref="ConfirmsDelete"/>.
    /// </remarks>
    public async Task<ProjectDeleteImpactDto> DeleteProjectAsync(int id, string confirm, string authUser, CancellationToken ct = default)
    {
        var project = await _repo.GetProjectAsync(id, ct)
            ?? throw new KeyNotFoundException();

        // The match is trimmed and case-insensitive, so " alpha " confirms "Alpha". A project
        // whose tag is blank can never be confirmed.
        if (!ConfirmsDelete(project.Tag, confirm))
            throw new ArgumentException("Type the project's short name, " + project.Tag + ", to delete it.");

        // Null means the project was removed between the read and the delete.
        var deleted = await _repo.DeleteProjectAsync(id, ct)
            ?? throw new KeyNotFoundException();

        // The counts come from the deletion's own result, so they record what was actually
        // removed.
        _log.LogWarning(
            "Project {Id} \"{Name}\" ({Tag}) deleted by {User}: dashboard {Reference}, {Items} register items, {Tasks} tasks, {Counts} recorded counts, {Pins} pins, {Recipients} report recipients, {Snapshots} snapshots.",
            id, deleted.Name, deleted.Tag, authUser,
            deleted.Reference.Length > 0 ? deleted.Reference : "(none)",
            deleted.RegisterItems, deleted.Tasks, deleted.RecordedCounts, deleted.Pins,
            deleted.Recipients, deleted.Snapshots);

        return deleted;
    }

    /// <summary>Whether the confirmation text matches the project tag.</summary>
    public static bool ConfirmsDelete(string tag, string confirm)
        => !string.IsNullOrWhiteSpace(tag)
           && string.Equals(tag.Trim(), (confirm ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    private const int MaxPlanId = 64;

    /// <summary>A plan id's plain form, or an error when it is not one.</summary>
    public static string PlanId(string? plan)
    {
        // Null and blank both become the empty id, which passes.
        var p = (plan ?? "").Trim();
        // Up to 64 characters of ASCII letters, digits, '-' and '_'. For example, "phase-2_a"
        // passes; "phase 2" or any accented letter is refused.
        if (p.Length > MaxPlanId || p.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("That is not a plan on this dashboard.");
        return p;
    }

    /// <summary>A project's plan, in order.</summary>
    public async Task<List<ProjectTaskDto>> GetTasksAsync(int projectId, string? planId = null, CancellationToken ct = default)
    {
        if (await _repo.GetProjectAsync(projectId, ct) is null)
            throw new KeyNotFoundException();
        return await _repo.GetTasksAsync(projectId, PlanId(planId), ct);
    }

    /// <summary>Add a task to a project's plan.</summary>
    public async Task<ProjectTaskDto> CreateTaskAsync(int projectId, ProjectTaskEdit edit, string authUser, CancellationToken ct = default)
    {
        if (await _repo.GetProjectAsync(projectId, ct) is null)
            throw new KeyNotFoundException();

        var plan = PlanId(edit.Plan);
        var all = await _repo.GetTasksAsync(projectId, plan, ct);
        var isMilestone = edit.Milestone ?? false;

        var task = new ProjectTaskDto
        {
            ProjectId = projectId,
            PlanId = plan,
            Name = Required(edit.Name, isMilestone ? "The milestone name" : "The task name", MaxTaskName),
            Progress = TaskProgress(edit.Progress ?? 0),
            Colour = TaskColour(edit.Colour),
            DependsOn = (edit.DependsOn ?? new()).Distinct().ToList(),
            Milestone = isMilestone,
        };
        // A milestone reads only the start date; any end date sent is ignored.
        var (start, end) = isMilestone ? MilestoneDate(edit.StartDate) : TaskDates(edit.StartDate, edit.EndDate);
        if (isMilestone) task.Progress = ProjectTasks.MilestoneProgress(task.Progress);
        task.StartDate = ProjectTasks.Text(start);
        task.EndDate = ProjectTasks.Text(end);

        var graph = Graph(all);
        // Key 0 stands for the new task, which has no id yet.
        graph[0] = task.DependsOn;                 // the new task, so a cycle through it is seen
        ProjectTasks.CheckDependencies(graph, 0);

        task.SameLine = edit.SameLine ?? false;

        var ordered = all.ToList();
        // With no After, the task goes at the end.
        var index = edit.After is int after ? PlaceBelow(ordered, after) : ordered.Count;
        ordered.Insert(index, task);

        // Checked before it is written, so an insert that breaks a line is refused.
        ProjectTasks.CheckLines(ordered);

        // Only when something else has to move; adding to the end needs nothing.
        var reorder = index == ordered.Count - 1 ? null : ordered.Select(t => t.Id).ToList();
        var id = await _repo.CreateTaskAsync(task, authUser,
            $"{(isMilestone ? "Milestone" : "Task")} added: {task.Name} ({ProjectTasks.Show(start)}{(isMilestone ? "" : " to " + ProjectTasks.Show(end))})",
            reorder, ct);
        return await _repo.GetTaskAsync(id, ct) ?? throw new KeyNotFoundException();
    }

    /// <summary>Where an added task goes: below the one the grid has under the pointer.</summary>
    /// <remarks>Zero puts it at the top; an id that is not in the plan is refused.</remarks>
    private static int PlaceBelow(List<ProjectTaskDto> ordered, int after)
    {
        if (after == 0) return 0;
        var i = ordered.FindIndex(t => t.Id == after);
        if (i >= 0) return i + 1;
        throw new ArgumentException("The task to put it below is not in this plan.");
    }

    /// <summary>The same task, with its own line wanted or not.</summary>
    private static ProjectTaskDto WithSameLine(ProjectTaskDto t, bool sameLine) => new()
    {
        Id = t.Id, ProjectId = t.ProjectId, PlanId = t.PlanId, Name = t.Name,
        StartDate = t.StartDate, EndDate = t.EndDate, Progress = t.Progress, Colour = t.Colour,
        SortOrder = t.SortOrder, DependsOn = t.DependsOn, Milestone = t.Milestone, SameLine = sameLine,
    };

    /// <summary>Change a task.</summary>
    /// <remarks>An absent field keeps its current value.</remarks>
    public async Task<ProjectTaskDto> UpdateTaskAsync(int taskId, ProjectTaskEdit edit, string authUser, CancellationToken ct = default)
    {
        var old = await _repo.GetTaskAsync(taskId, ct) ?? throw new KeyNotFoundException();

        // A milestone stays a milestone unless it is asked to stop being one.
        var isMilestone = edit.Milestone ?? old.Milestone;
        var next = new ProjectTaskDto
        {
            Id = old.Id,
            ProjectId = old.ProjectId,
            PlanId = old.PlanId,
            Name = edit.Name is null ? old.Name : Required(edit.Name, isMilestone ? "The milestone name" : "The task name", MaxTaskName),
            Progress = edit.Progress is null ? old.Progress : TaskProgress(edit.Progress.Value),
            Colour = edit.Colour is null ? old.Colour : TaskColour(edit.Colour),
            DependsOn = edit.DependsOn is null ? old.DependsOn : edit.DependsOn.Distinct().ToList(),
            Milestone = isMilestone,
            SameLine = edit.SameLine ?? old.SameLine,
        };
        // Absent dates fall back to the stored ones. Turning a task into a milestone keeps only
        // its start date.
        var (start, end) = isMilestone
            ? MilestoneDate(edit.StartDate ?? old.StartDate)
            : TaskDates(edit.StartDate ?? old.StartDate, edit.EndDate ?? old.EndDate);
        if (isMilestone) next.Progress = ProjectTasks.MilestoneProgress(next.Progress);
        next.StartDate = ProjectTasks.Text(start);
        next.EndDate = ProjectTasks.Text(end);

        var all = await PlanTasksAsync(old, ct);

        // Only this task changes; its dependencies are checked against
        // every other one, so a cycle across the plan cannot be saved.
        var graph = Graph(all);
        // This task's prerequisites are replaced with the edited ones before the cycle check.
        graph[taskId] = next.DependsOn;
        ProjectTasks.CheckDependencies(graph, taskId);

        // The new order, if the row moves.
        var movedIndex = all.FindIndex(t => t.Id == taskId);
        var simulated = all.Select(t => t.Id == taskId ? next : t).ToList();
        List<int>? reorder = null;
        int? ownLine = null;
        // Placing a row below itself is treated as no move.
        if (edit.After is int after && after != taskId && movedIndex >= 0)
        {
            // The row is removed first so PlaceBelow indexes the list without it. For example,
            // with A,B,C,D, moving B below C gives index 2 and A,C,B,D; moving B below A gives
            // index 1, its old place, so nothing moves.
            simulated.RemoveAt(movedIndex);
            var index = PlaceBelow(simulated, after);
            if (index != movedIndex)
            {
                // The row that followed the moved one gets a line of its own.
                ownLine = ProjectTasks.NextStartsLine(all, movedIndex);
                if (ownLine is int keeps)
                    simulated = simulated.Select(t => t.Id == keeps ? WithSameLine(t, false) : t).ToList();
                simulated.Insert(index, next);
                // A reorder sends every id in the new order.
                reorder = simulated.Select(t => t.Id).ToList();
            }
            else
                simulated.Insert(movedIndex, next);
        }

        // Before it is written, so a move that would split a line is refused.
        ProjectTasks.CheckLines(simulated);

        var changes = ProjectTasks.Describe(
            next.Name, ProjectTasks.Date(old.StartDate, "Start"), ProjectTasks.Date(old.EndDate, "End"), old.Progress, old.Colour,
            old.Name, start, end, next.Progress, next.Colour, next.Name,
            !old.DependsOn.OrderBy(x => x).SequenceEqual(next.DependsOn.OrderBy(x => x)),
            old.Milestone, next.Milestone,
            old.SameLine, next.SameLine,
            reorder is not null);
        if (changes.Count == 0) return old;

        // The new order and the row given its own line are sent with the update.
        if (!await _repo.UpdateTaskAsync(next, authUser, changes, reorder, ownLine, ct))
            throw new KeyNotFoundException();
        return await _repo.GetTaskAsync(taskId, ct) ?? throw new KeyNotFoundException();
    }

    /// <summary>The tasks of the plan a task belongs to, in order.</summary>
    private async Task<List<ProjectTaskDto>> PlanTasksAsync(ProjectTaskDto task, CancellationToken ct)
        => (await _repo.GetTasksAsync(task.ProjectId, ct: ct))
            .Where(t => string.Equals(t.PlanId, task.PlanId, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Delete a task and close the gap.</summary>
    /// <remarks>
    /// If the row that followed was the one that started a line, that line is
    /// kept.
    /// </remarks>
    public async Task DeleteTaskAsync(int taskId, string authUser, CancellationToken ct = default)
    {
        var task = await _repo.GetTaskAsync(taskId, ct) ?? throw new KeyNotFoundException();
        var all = await PlanTasksAsync(task, ct);
        var at = all.FindIndex(t => t.Id == taskId);
        var keepsLine = ProjectTasks.NextStartsLine(all, at);

        if (!await _repo.DeleteTaskAsync(task, authUser, $"{ProjectTasks.Kind(task.Milestone)} deleted: {task.Name}", keepsLine, ct))
            throw new KeyNotFoundException();
    }

    /// <summary>Arrange a project's plan in a new order.</summary>
    /// <remarks>
    /// The list must be the plan's own tasks and no others: a stale copy of the
    /// page, or another plan's ids, is refused, because writing an order that
    /// does not describe the whole plan would renumber rows that were not moved.
    /// </remarks>
    public async Task<List<ProjectTaskDto>> ReorderTasksAsync(int projectId, string planId, IReadOnlyList<int> taskIds, string authUser, CancellationToken ct = default)
    {
        var existing = await GetTasksAsync(projectId, planId, ct);
        // Comparing the count and the sorted ids needs an exact match, duplicates included. For
        // example, [1,1,2] against [1,2,3] is refused.
        if (taskIds.Count != existing.Count
            || !existing.Select(t => t.Id).OrderBy(x => x).SequenceEqual(taskIds.OrderBy(x => x)))
            throw new ArgumentException("The plan has changed since it was loaded. Reload the page and try again.");

        // A new order may not split a line.
        var byId = existing.ToDictionary(t => t.Id);
        // After the check above every id is in byId, so this lookup cannot miss.
        ProjectTasks.CheckLines(taskIds.Select(id => byId[id]).ToList());

        await _repo.ReorderTasksAsync(projectId, taskIds, authUser, ct);
        return await _repo.GetTasksAsync(projectId, PlanId(planId), ct);
    }

    /// <summary>Task id to its prerequisites, for the structural checks.</summary>
    private static Dictionary<int, IReadOnlyCollection<int>> Graph(IEnumerable<ProjectTaskDto> tasks)
        => tasks.ToDictionary(t => t.Id, t => (IReadOnlyCollection<int>)t.DependsOn);

    private static (DateOnly, DateOnly) TaskDates(string? start, string? end)
    {
        var s = ProjectTasks.Date(start, "Start");
        var e = ProjectTasks.Date(end, "End");
        // A task may start and end on the same day.
        if (e < s) throw new ArgumentException("The task cannot end before it starts.");
        return (s, e);
    }

    /// <summary>A milestone has one date, so its end is the same day as its start.</summary>
    private static (DateOnly, DateOnly) MilestoneDate(string? date)
    {
        var d = ProjectTasks.Date(date, "The milestone date");
        return (d, d);
    }

    private static int TaskProgress(int value)
        => value is >= 0 and <= 100
            ? value
            : throw new ArgumentException("Progress must be from 0 to 100.");

    /// <summary>A task's colour: blank for the plan's own, else a BRAG name.</summary>
    private static string TaskColour(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : Brag(value);

    /// <summary>Set a project's progress section.</summary>
    /// <remarks>
    /// The span and an optional target drawn on the chart. The end may not come
    /// before the start, and a target runs between the two dates, so it is
    /// refused without both of them.
    /// </remarks>
    public async Task<ProjectDto> SetProgressAsync(int projectId, ProjectProgressSettings settings, string authUser, CancellationToken ct = default)
    {
        var old = await _repo.GetProjectAsync(projectId, ct) ?? throw new KeyNotFoundException();

        // A blank date clears it.
        DateOnly? start = string.IsNullOrWhiteSpace(settings.StartDate)
            ? null : ProjectTasks.Date(settings.StartDate, "The start date");
        DateOnly? end = string.IsNullOrWhiteSpace(settings.EndDate)
            ? null : ProjectTasks.Date(settings.EndDate, "The end date");
        if (start is not null && end is not null && end < start)
            throw new ArgumentException("The end date cannot be before the start date.");

        // Both figures of the target or neither, and a target only between two dates.
        if ((settings.TargetFrom is null) != (settings.TargetTo is null))
            throw new ArgumentException("Give the target both a starting figure and a finishing figure, or neither.");
        if (settings.TargetFrom is not null && (start is null || end is null))
            throw new ArgumentException("A target needs a start date and an end date to run between.");

        // The lines the chart draws. Omitted entirely: left alone. Sent: the
        // chart counts those collections, with the labels given (blank keeping
        // each collection's name).
        var oldJson = await _repo.GetProgressLinesJsonAsync(projectId, ct);
        var oldLines = DashboardProgress.ReadLines(oldJson);
        // Omitted lines keep the old ones. An empty list is a choice of no lines, which differs
        // from null: null falls back to the dashboard's chart, empty does not.
        var newLines = settings.Lines is null ? oldLines : await ProgressLinesAsync(settings.Lines, ct);

        var changes = DescribeProgress(old, start, end, settings.TargetFrom, settings.TargetTo);
        changes.AddRange(DescribeLines(oldLines, newLines));
        if (changes.Count == 0) return await WithProgressLinesAsync(old, ct);    // nothing changed
        // The stored JSON is reused untouched when the lines were omitted.
        var json = settings.Lines is null
            ? oldJson
            : DashboardProgress.LinesJson(newLines.Select(l => (l.CollectionId!.Value, l.Label!)));

        await _repo.SetProgressAsync(projectId, start, end, settings.TargetFrom, settings.TargetTo,
            json, authUser, changes, ct);
        return await GetDashboardProjectAsync(projectId, ct);
    }

    /// <summary>The progress lines as the chart keeps them, validated and named.</summary>
    /// <remarks>
    /// A label left blank is filled with the collection's own name; one longer
    /// than the limit is refused rather than cut. Each collection may be chosen
    /// once.
    /// </remarks>
    private async Task<List<ProgressFeed>> ProgressLinesAsync(List<ProgressLineDto> lines, CancellationToken ct)
    {
        // At most 4 lines, and no collection twice.
        if (lines.Count > 4)
            throw new ArgumentException("Track up to 4 collections.");
        if (lines.Select(l => l.CollectionId).Distinct().Count() != lines.Count)
            throw new ArgumentException("Each collection can be tracked once.");

        var names = await _repo.GetCollectionNamesAsync(lines.Select(l => l.CollectionId).ToList(), ct);
        var feeds = new List<ProgressFeed>();
        foreach (var line in lines)
        {
            // The collections are checked at save time, so a collection deleted since the form
            // loaded is refused.
            if (!names.TryGetValue(line.CollectionId, out var collection))
                throw new ArgumentException("One of the chosen collections no longer exists. Choose it again.");
            var label = (line.Label ?? "").Trim();
            // The label is filled before the length check, so a collection name over 100
            // characters is refused as a label too.
            if (label.Length == 0) label = collection.Name;
            if (label.Length > MaxLineLabel)
                throw new ArgumentException($"A line's label can be up to {MaxLineLabel} characters.");
            feeds.Add(new ProgressFeed("collection", label, line.CollectionId, null));
        }
        return feeds;
    }

    /// <summary>The plain statements for what changes a project's progress chart made.</summary>
    public static List<string> DescribeLines(IReadOnlyList<ProgressFeed> oldLines, IReadOnlyList<ProgressFeed> newLines)
    {
        // Collection and label are compared in order, so reordering the same lines counts as a
        // change.
        if (!OneShape(oldLines, newLines))
            return new() { $"Progress tracks {Collections(newLines)} (was {Collections(oldLines)})" };
        return new();
    }

    private static string Collections(IReadOnlyList<ProgressFeed>? lines)
        => lines is null ? "the chart's own lines"
         : lines.Count == 0 ? "no collections"
         : string.Join(", ", lines.Select(l => l.Label));

    private static bool OneShape(IReadOnlyList<ProgressFeed>? a, IReadOnlyList<ProgressFeed>? b)
        => a is null && b is null || a is not null && b is not null
           && a.Select(l => (l.CollectionId, l.Label)).SequenceEqual(b.Select(l => (l.CollectionId, l.Label)));

    /// <summary>The plain statements for what changes a project's progress settings made.</summary>
    public static List<string> DescribeProgress(
        ProjectDto old, DateOnly? start, DateOnly? end, decimal? targetFrom, decimal? targetTo)
    {
        string Date(DateOnly? d) => d is null ? "not set" : ProjectTasks.Show(d.Value);
        // N0 shows no decimals, so 1500.4 reads as 1,500. The comparison below is exact, so 1500.4
        // against 1500 logs a change that reads the same.
        string Target(decimal? from, decimal? to) => from is null ? "none" : $"{from:N0} to {to:N0}";

        // Stored dates are text, where empty means not set. They are parsed back so they compare
        // as dates.
        var oldStart = old.ProgressStart.Length == 0 ? (DateOnly?)null : ProjectTasks.Date(old.ProgressStart, "Start");
        var oldEnd = old.ProgressEnd.Length == 0 ? (DateOnly?)null : ProjectTasks.Date(old.ProgressEnd, "End");

        var changes = new List<string>();
        if (oldStart != start) changes.Add($"Progress starts {Date(start)} (was {Date(oldStart)})");
        if (oldEnd != end) changes.Add($"Progress ends {Date(end)} (was {Date(oldEnd)})");
        if (old.TargetFrom != targetFrom || old.TargetTo != targetTo)
            changes.Add($"Target {Target(targetFrom, targetTo)} (was {Target(old.TargetFrom, old.TargetTo)})");
        return changes;
    }

    /// <summary>Read each tracked collection and record the day's figures.</summary>
    /// <remarks>
    /// The chart is one of the dashboard's items; <paramref name="itemUuid"/>
    /// says which.
    /// </remarks>
    public async Task<ProgressCaptureResultDto> CaptureProgressAsync(int projectId, string itemUuid, string authUser, CancellationToken ct = default)
    {
        var project = await _repo.GetProjectAsync(projectId, ct) ?? throw new KeyNotFoundException();
        // A project with no dashboard has no chart, and gets the error below.
        var data = project.DashboardId is { } dashboard
            ? await _repo.GetProgressItemDataAsync(dashboard, itemUuid ?? "", ct)
            : null;
        if (data is null)
            throw new ArgumentException("That progress chart is not on this project's dashboard (or is only in a draft).");

        // The chart's own lines when they are set, its dashboard's chart
        // otherwise; each collection once, with the first line's label.
        var feeds = DashboardProgress.ReadLines(await _repo.GetProgressLinesJsonAsync(projectId, ct))
                    ?? DashboardProgress.Read(data).Feeds;
        // A collection listed twice is counted once, under its first label. For example, two lines
        // on one collection labelled "Done" and "Closed" record one figure labelled "Done".
        var lines = feeds
            .Where(l => l.CollectionId is not null)
            .GroupBy(l => l.CollectionId!.Value)
            .Select(g => (g.Key, g.First().Label)).ToList();
        if (lines.Count == 0)
            throw new ArgumentException(
                "This chart tracks no collections yet. Choose them with Set up chart.");

        var values = await _repo.CaptureProgressAsync(projectId, lines, authUser, ct);
        if (values.Count == 0)
            throw new ArgumentException("The collections this chart counts no longer exist.");

        // This is the server's local date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        return new ProgressCaptureResultDto { Date = ProjectTasks.Text(today), Values = values };
    }

    private static RegisterTypeDto ChooseType(List<RegisterTypeDto> types, string? requested, string? current)
    {
        var name = (requested ?? "").Trim();
        if (name.Length == 0) throw new ArgumentException("Choose a type.");
        var type = types.FirstOrDefault(t => Same(t.Name, name));
        // An inactive type stays valid for the rows already using it; it is
        // offered for nothing else.
        if (type is null || (!type.Active && !Same(name, current)))
            throw new ArgumentException($"\"{name}\" is not a register type.");
        return type;
    }

    /// <summary>The schema of a type, without its configuration.</summary>
    private static IReadOnlyList<RegisterField> Fields(RegisterTypeDto t)
        => t.Fields.Select(f => new RegisterField(
            f.Key, f.Label, f.Kind, f.Multiline, f.Options, f.Min, f.Max, f.Product,
            f.Closes, f.PanelOnly, f.RunOut, null)).ToList();

    /// <summary>A project's short name: a valid tag that is not the stock register's.</summary>
    private static string ProjectTag(string? value)
    {
        var tag = Tag(value);
        // STOCK is the register the Stock Report is built over; leaving it
        // free would let a project rename itself into those counts.
        if (Same(tag, "STOCK"))
            throw new ArgumentException("STOCK is the Stock Report's register. Choose another short name.");
        return tag;
    }

    /// <summary>A tag, checked: non-empty, within the limit, no control characters.</summary>
    private static string Tag(string? value)
    {
        var v = Required(value, "Register tag", MaxTag);
        if (v.Any(char.IsControl))
            throw new ArgumentException("The register tag cannot hold control characters.");
        return v;
    }

    private static string Brag(string? value)
    {
        // Every caller passes a non-null value. Input is case-insensitive, so "amber" is stored as
        // "AMBER".
        var v = value!.Trim().ToUpperInvariant();
        if (!BragValues.Contains(v))
            throw new ArgumentException("BRAG must be Blue, Red, Amber or Green.");
        return v;
    }

    private static string Required(string? value, string label, int max)
    {
        var v = Text(value, label, max);
        // A value that is only whitespace counts as missing.
        if (v.Length == 0) throw new ArgumentException($"{label} is required.");
        return v;
    }

    private static string Text(string? value, string label, int max)
    {
        var v = (value ?? "").Trim();
        // The length is measured after trimming, in UTF-16 characters.
        if (v.Length > max) throw new ArgumentException($"{label} is longer than {max} characters.");
        return v;
    }

    private static bool Same(string? a, string? b)
        => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
