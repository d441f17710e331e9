namespace Application.Dtos;

/// <summary>Live state of one import run, as polled by the progress panel.</summary>
public sealed class ImportRunDto
{
    public string Table { get; set; } = "";
    /// <summary><c>running</c>, <c>succeeded</c> or <c>failed</c>.</summary>
    public string Status { get; set; } = "running";
    public DateTime StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public List<ImportRunStepDto> Steps { get; set; } = new();
    public List<Guid> PipeRunIds { get; set; } = new();
    public string? ActivePipeName { get; set; }
    public string? StagingLabel { get; set; }
    public int? StagingRowsDone { get; set; }
    public int? StagingRowsTotal { get; set; }
}

public sealed class ImportRunStepDto
{
    public string Target { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary><c>pending</c>, <c>running</c>, <c>succeeded</c> or <c>failed</c>.</summary>
    public string Status { get; set; } = "pending";
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public string? Error { get; set; }
}

/// <summary>A pipe as listed by type.</summary>
public sealed class PipeSummaryDto
{
    public int PipeId { get; set; }
    public string Name { get; set; } = "";
    public bool Active { get; set; }
}

/// <summary>A pipe with its source table and ordered steps.</summary>
public sealed class PipeDto
{
    public int PipeId { get; set; }
    public string? SourceTable { get; set; }
    public List<PipeStepDto> Steps { get; set; } = new();
}

public sealed class PipeStepDto
{
    public int Position { get; set; }
    /// <summary>Target kind letter, e.g. <c>E</c> for an event.</summary>
    public string? TargetType { get; set; }
    public int TargetId { get; set; }

    /// <summary>A step's kind letter, upper-cased: the first letter of its type, <c>E</c> when it has none.</summary>
    public static char Kind(string? targetType) => char.ToUpperInvariant((targetType ?? "E").FirstOrDefault('E'));
}

/// <summary>One run of a pipe and its steps.</summary>
public sealed class PipeRunDto
{
    public Guid RunId { get; set; }
    public int PipeId { get; set; }
    public string PipeName { get; set; } = "";
    /// <summary><c>running</c>, <c>paused</c>, <c>completed</c>, <c>completed_with_errors</c>, <c>failed</c> or <c>stopped</c>.</summary>
    public string Status { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public List<PipeRunStepDto> Steps { get; set; } = new();
}

public sealed class PipeRunStepDto
{
    public int Position { get; set; }
    public string? TargetType { get; set; }
    public int TargetId { get; set; }
    public string? TargetLabel { get; set; }
    /// <summary><c>pending</c>, <c>running</c>, <c>done</c>, <c>failed</c> or <c>rolledback</c>.</summary>
    public string Phase { get; set; } = "pending";
    public bool? Success { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public string? Error { get; set; }
}
