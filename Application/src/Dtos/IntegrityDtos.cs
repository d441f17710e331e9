using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>One integrity check's run: how many items it checked and those that failed.</summary>
public sealed class IntegrityResultDto
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public int CheckedCount { get; set; }
    public bool Passed { get; set; }
    public List<IntegrityFailureDto> Failures { get; set; } = new();
}

/// <summary>One failing item. Key is what DeleteAsync takes; BulkDeleteKey, when set, removes
/// every item of its group at once.</summary>
public sealed class IntegrityFailureDto
{
    public string Key { get; set; } = "";
    public string Location { get; set; } = "";
    public string Value { get; set; } = "";
    public string Reason { get; set; } = "";
    public string? EditUrl { get; set; }
    public bool CanDelete { get; set; }
    public string? BulkDeleteKey { get; set; }
    public string? BulkDeleteLabel { get; set; }
    public string? BulkDeleteTooltip { get; set; }
}
