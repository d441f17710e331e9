using System;

namespace Application.Dtos;

// One finding row with its saved assignment and the status of the task seeded from it.
public sealed class ExposureAssignmentFindingDto
{
    public string? Category { get; set; }
    public string? Type { get; set; }
    public string? Finding { get; set; }
    public string? Priority { get; set; }
    public double? Savings { get; set; }
    /// <summary>
    /// Items and SubjectRows are separate counts, and neither is derived from the other here.
    /// </summary>
    public long Items { get; set; }

    // How many subject rows this finding carries, and the noun for them.
    public long SubjectRows { get; set; }
    public string? SubjectNoun { get; set; }
    /// <summary>
    /// Nullable because a finding can be listed before any assignment is saved for it.
    /// </summary>
    public int? AssignmentId { get; set; }
    public string? Level { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeRef { get; set; }
    public string? AssigneeName { get; set; }

    // The seeded task's status, and when it was sent and closed.
    public int TaskOpen { get; set; }
    public DateTime? TaskSent { get; set; }
    public DateTime? TaskClosed { get; set; }

    // The finding's source collection ref.
    public string Cref { get; set; } = "";
}

// One concrete member carried by a finding, and its own assignment.
public sealed class ExposureAssignmentSubjectDto
{
    /// <summary>
    /// Defaults to empty, so a new row never carries a null subject.
    /// </summary>
    public string Subject { get; set; } = "";
    public string? Priority { get; set; }
    public double? Savings { get; set; }
    public int? AssignmentId { get; set; }
    public string? Level { get; set; }
    public string? AssigneeType { get; set; }
    public string? AssigneeRef { get; set; }
    public string? AssigneeName { get; set; }
    public int TaskOpen { get; set; }
    public DateTime? TaskSent { get; set; }
    public DateTime? TaskClosed { get; set; }
}

// The saved-rules list: a finding rule joined to its assigned teammate's name.
public sealed class ExposureAssignmentRuleDto
{
    /// <summary>
    /// Required here, unlike the finding and subject rows, because every saved rule has an
    /// assignment.
    /// </summary>
    public int AssignmentId { get; set; }
    public string Level { get; set; } = "";
    public string Category { get; set; } = "";
    public string Type { get; set; } = "";
    public string? FindingName { get; set; }
    public string Cref { get; set; } = "";
    public string Subject { get; set; } = "";
    public string AssigneeType { get; set; } = "";
    public string AssigneeRef { get; set; } = "";
    /// <summary>
    /// Nullable while AssigneeRef is not, so a rule keeps its ref even when no name comes back from
    /// the join.
    /// </summary>
    public string? AssigneeName { get; set; }
    public string? Note { get; set; }
    public string? AuthUser { get; set; }
    public DateTime DateAdded { get; set; }
}

// A staff team and its member count, for the assignee picker.
public sealed class ExposureTeamDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public long Members { get; set; }
}

// One finding category, for the report's filter: its bucket key (Category) and display name (Type).
public sealed class ExposureAssignmentAreaDto
{
    public string Category { get; set; } = "";
    public string Type { get; set; } = "";
}
