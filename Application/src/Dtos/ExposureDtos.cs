using System;
using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>One category's Exposure Report: its findings and their totals.</summary>
public sealed class ExposureReportDto
{
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime GeneratedUtc { get; set; }
    public string? SiteReference { get; set; }
    public double TotalSavings { get; set; }
    public int FindingCount { get; set; }
    public int CriticalCount { get; set; }
    public int ExcludedCount { get; set; }
    public List<ExposureReportFindingDto> Findings { get; set; } = new();
}

/// <summary>One finding row of the report (v_exposure_finding).</summary>
public sealed class ExposureReportFindingDto
{
    public string Cref { get; set; } = "";
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Subtype { get; set; }
    public string? Finding { get; set; }
    public string? Recommendation { get; set; }
    public string? Priority { get; set; }
    public double? Savings { get; set; }
    public double? StatedSavings { get; set; }
    public bool Informational { get; set; }
    public bool ActivelyExploited { get; set; }
    public long Items { get; set; }
    public long Subjects { get; set; }
    public string? ItemsLabel { get; set; }
    public string? SubjectNoun { get; set; }
    public string? ItemNoun { get; set; }
    public DateTime? DateAdded { get; set; }
}

/// <summary>One exclusion or action audit row.</summary>
public sealed class ExposureEntryDto
{
    public long Id { get; set; }
    public string Cref { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string? Reason { get; set; }
    public string? AuthUser { get; set; }
    public DateTime DateAdded { get; set; }
}

/// <summary>A finding's rate per item, with any override in place.</summary>
public sealed class ExposureValueDto
{
    public string Cref { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Category { get; set; }
    public double? Value { get; set; }
    public double? DefaultValue { get; set; }
    public string? Justification { get; set; }
    public bool Overridden { get; set; }
    public string? OverriddenBy { get; set; }
    public DateTime? OverriddenOn { get; set; }
    public bool Editable { get; set; }
    public long Instances { get; set; }
    /// <summary>Set when the database cannot store an override.</summary>
    public string? Note { get; set; }
}

/// <summary>The assignment screen: findings, saved rules, teams and areas.</summary>
public sealed class ExposureAssignmentOverviewDto
{
    public List<ExposureAssignmentFindingDto> Findings { get; set; } = new();
    public List<ExposureAssignmentRuleDto> Rules { get; set; } = new();
    public List<ExposureTeamDto> Teams { get; set; } = new();
    public List<ExposureAssignmentAreaDto> Areas { get; set; } = new();
}

/// <summary>The one exposure being assigned, the rule that covers it and the team picker.</summary>
public sealed class ExposureAssignmentTargetDto
{
    public string Cref { get; set; } = "";
    public string Subject { get; set; } = "";
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Finding { get; set; }
    public int? AssignmentId { get; set; }
    public string? Level { get; set; }
    public string? RuleCategory { get; set; }
    public string? RuleType { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeRef { get; set; }
    public string? AssigneeName { get; set; }
    public int TaskOpen { get; set; }
    public DateTime? TaskSent { get; set; }
    public DateTime? TaskClosed { get; set; }
    public List<ExposureTeamDto> Teams { get; set; } = new();
}

/// <summary>A finding that resolves to an assignee; Cref is lowercased.</summary>
public sealed class ExposureAssignmentResolvedDto
{
    public string Cref { get; set; } = "";
    public string? AssigneeType { get; set; }
    public string? AssigneeName { get; set; }
    public string? Level { get; set; }
    public int TaskOpen { get; set; }
    public DateTime? TaskSent { get; set; }
    public DateTime? TaskClosed { get; set; }
}

/// <summary>A rule to save: level "area", "finding" or "subject", assigned to a user or team.</summary>
public sealed class ExposureAssignmentSaveDto
{
    public string? Level { get; set; }
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Cref { get; set; }
    public string? Subject { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeRef { get; set; }
    public string? Note { get; set; }
}

/// <summary>The saved rule's id, or the reason it was refused.</summary>
public sealed class ExposureAssignmentSaveResultDto
{
    public int AssignmentId { get; set; }
    public string? Error { get; set; }
}

/// <summary>Send the task for one finding, or one subject of it.</summary>
public sealed class ExposureTaskSendDto
{
    public string? Cref { get; set; }
    public string? Subject { get; set; }
    public string? Note { get; set; }
}

/// <summary>Send the tasks for every finding a user or team holds, optionally in one category.</summary>
public sealed class ExposureTaskHolderSendDto
{
    public string? AssigneeType { get; set; }
    public string? AssigneeRef { get; set; }
    public string? Category { get; set; }
    public string? Note { get; set; }
}

/// <summary>One recipient of a task send and its outcome ("sent", "open" or other).</summary>
public sealed class ExposureTaskRecipientDto
{
    public string UserId { get; set; } = "";
    public string? UserName { get; set; }
    public string? Outcome { get; set; }
}

/// <summary>The totals of a task send, or the reason nothing was sent.</summary>
public sealed class ExposureTaskSendResultDto
{
    public int Findings { get; set; }
    public int Sent { get; set; }
    public int AlreadyOpen { get; set; }
    public int NotSent { get; set; }
    public List<ExposureTaskRecipientDto> Recipients { get; set; } = new();
    public string? Error { get; set; }
}
