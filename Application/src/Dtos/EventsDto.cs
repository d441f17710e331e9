using System;

namespace Application.Dtos;

// One event as listed, with the next due-date and a run's
// outcome. The screen renders these straight into its rows.
public sealed class EventListItemDto
{
    public int EventId { get; set; }
    public string EventType { get; set; } = "";
    public bool Active { get; set; }
    public string Description { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string DayTrigger { get; set; } = "";
    public int Order { get; set; }
    public DateTime? NextRunDate { get; set; }
    public DateTime? LastRun { get; set; }
    /// <summary>
    /// Empty rather than null when there is no error, so rows can print it without a check.
    /// </summary>
    public string LastError { get; set; } = "";
    /// <summary>
    /// Null, not zero, when no duration was recorded, because zero is a real timing.
    /// </summary>
    public int? LastDurationMs { get; set; }
    public int CollectionId { get; set; }
    public int CollectionOrder { get; set; }
    public string CollectionName { get; set; } = "";
    public int? ClassId { get; set; }
    public string ClassName { get; set; } = "";
    public bool Immediate { get; set; }
    public string MappedProc { get; set; } = "";
    public bool ProcExists { get; set; }
    /// <summary>
    /// These flags are separate, so one row can carry several of them at once.
    /// </summary>
    public bool IsOrphaned { get; set; }
    public bool IsDeprecated { get; set; }
}

// The result of triggering one event.
public sealed class EventRunResultDto
{
    public int EventId { get; set; }
    public string EventType { get; set; } = "";
    public bool Success { get; set; }
    /// <summary>
    /// Defaults to empty like LastError, so a successful result serializes an empty string, not
    /// null.
    /// </summary>
    public string Error { get; set; } = "";
    public int? DurationMs { get; set; }
    /// <summary>
    /// Non-nullable, so every result carries a time, even a failed run.
    /// </summary>
    public DateTime RunUtc { get; set; }
    public string Source { get; set; } = ""; // "procedure" | "command"
    public string CollectionName { get; set; } = "";
    public string ClassName { get; set; } = "";
}

// An event the scheduler is due to run on its next tick.
public sealed class DueEventDto
{
    public int EventId { get; set; }
    public string EventType { get; set; } = "";
    public string Description { get; set; } = "";
    public string Frequency { get; set; } = "";
    public DateTime? NextRunDate { get; set; }
    public string CollectionName { get; set; } = "";
    public string ClassName { get; set; } = "";
}

// The scheduler's toggles and recent run volume, for the status card.
public sealed class SchedulerStatusDto
{
    public bool Enabled { get; set; }
    public int PollSeconds { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public int LastHourTotal { get; set; }
    public int LastHourFailed { get; set; }
    public string LastHourBucket { get; set; } = "";
}
