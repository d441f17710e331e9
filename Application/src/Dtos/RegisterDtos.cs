using System.Text.Json.Nodes;

namespace Application.Dtos;

/// <summary>A register type and the fields its entries carry.</summary>
public sealed class RegisterTypeDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Colour { get; set; } = "";
    public int SortOrder { get; set; }
    public bool Active { get; set; }
    public List<RegisterFieldDto> Fields { get; set; } = [];
}

/// <summary>One custom field of a register type, with its options resolved.</summary>
public sealed class RegisterFieldDto
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Multiline { get; set; }
    public List<string> Options { get; set; } = [];
    public decimal? Min { get; set; }
    public decimal? Max { get; set; }
    public List<string> Product { get; set; } = [];
    public bool Closes { get; set; }
    public List<string> RunOut { get; set; } = [];
    public bool PanelOnly { get; set; }
}

/// <summary>A register entry.</summary>
public sealed class RegisterItemDto
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Brag { get; set; } = "";
    public DateTime? CreateDate { get; set; }
    public string ExternalId { get; set; } = "";
    /// <summary>The custom fields, keyed by field key.</summary>
    public JsonObject Metadata { get; set; } = new();
    public int CommentCount { get; set; }
    public DateTime? LastActivity { get; set; }
}

/// <summary>An entry as sent for a create or an update; a null member keeps the stored value.</summary>
public sealed class RegisterItemEdit
{
    public string? Type { get; set; }
    public string? Tag { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Owner { get; set; }
    public string? Brag { get; set; }
    public string? ExternalId { get; set; }
    public JsonObject? Metadata { get; set; }
}

public sealed class RegisterTagDto
{
    public string Tag { get; set; } = "";
    public int Open { get; set; }
    public int Total { get; set; }
}

public sealed class RegisterHistoryDto
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Author { get; set; } = "";
    public DateTime? Timestamp { get; set; }
    public string Comment { get; set; } = "";
}

/// <summary>A project: its register tag, dashboard, report and progress chart settings.</summary>
public sealed class ProjectDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public int? DashboardId { get; set; }
    public string Reference { get; set; } = "";
    public int Open { get; set; }
    public int Total { get; set; }
    public string CreatedBy { get; set; } = "";
    public DateTime? CreateDate { get; set; }
    public string Brag { get; set; } = "";
    public string KeyMessage { get; set; } = "";
    public string UpdatedBy { get; set; } = "";
    public DateTime? UpdatedDate { get; set; }
    /// <summary><c>yyyy-MM-dd</c>, or empty when not set.</summary>
    public string ProgressStart { get; set; } = "";
    /// <summary><c>yyyy-MM-dd</c>, or empty when not set.</summary>
    public string ProgressEnd { get; set; } = "";
    public decimal? TargetFrom { get; set; }
    public decimal? TargetTo { get; set; }
    /// <summary>Whether the project has lines of its own rather than the dashboard chart's.</summary>
    public bool ProgressLinesChosen { get; set; }
    public List<ProgressLineDto> ProgressLines { get; set; } = [];
}

public sealed class ProjectCreateRequest
{
    public string? Name { get; set; }
    public string? Tag { get; set; }
}

public sealed class ProjectRenameRequest
{
    public string? Name { get; set; }
    public string? Tag { get; set; }
}

/// <summary>A project's status or report; a null member keeps the stored value.</summary>
public sealed class ProjectEdit
{
    public string? Brag { get; set; }
    public string? KeyMessage { get; set; }
}

/// <summary>What deleting a project removes.</summary>
public sealed class ProjectDeleteImpactDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Reference { get; set; } = "";
    public int RegisterItems { get; set; }
    public int Tasks { get; set; }
    public int RecordedCounts { get; set; }
    public int Pins { get; set; }
    public int Recipients { get; set; }
    public int Snapshots { get; set; }
}

/// <summary>A task or milestone of a project's plan. Dates are <c>yyyy-MM-dd</c>.</summary>
public sealed class ProjectTaskDto
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string PlanId { get; set; } = "";
    public string Name { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public int Progress { get; set; }
    public string Colour { get; set; } = "";
    public int SortOrder { get; set; }
    public List<int> DependsOn { get; set; } = [];
    public bool Milestone { get; set; }
    public bool SameLine { get; set; }
}

/// <summary>A task as sent; a null member keeps the stored value.</summary>
public sealed class ProjectTaskEdit
{
    public string? Plan { get; set; }
    public string? Name { get; set; }
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public int? Progress { get; set; }
    public string? Colour { get; set; }
    public List<int>? DependsOn { get; set; }
    public bool? Milestone { get; set; }
    public bool? SameLine { get; set; }
    /// <summary>The task to put this one below; 0 puts it at the top.</summary>
    public int? After { get; set; }
}

/// <summary>A project's progress section; <see cref="Lines"/> null leaves the lines alone.</summary>
public sealed class ProjectProgressSettings
{
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public decimal? TargetFrom { get; set; }
    public decimal? TargetTo { get; set; }
    public List<ProgressLineDto>? Lines { get; set; }
}

/// <summary>One collection a progress chart counts.</summary>
public sealed class ProgressLineDto
{
    public int CollectionId { get; set; }
    public string? Label { get; set; }
    public string Collection { get; set; } = "";
    public string ClassName { get; set; } = "";
}

public sealed class ProgressCaptureValueDto
{
    public int CollectionId { get; set; }
    public string Label { get; set; } = "";
    public decimal Value { get; set; }
}

public sealed class ProgressCaptureResultDto
{
    /// <summary><c>yyyy-MM-dd</c>.</summary>
    public string Date { get; set; } = "";
    public List<ProgressCaptureValueDto> Values { get; set; } = [];
}
