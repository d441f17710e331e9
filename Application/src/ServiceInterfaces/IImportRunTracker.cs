using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>In-memory progress of import runs (a singleton: background work reports into it).</summary>
public interface IImportRunTracker
{
    /// <summary>Starts a run in its staging phase; returns its id (<paramref name="clientRunId"/> when given).</summary>
    string BeginStaging(string? clientRunId, string table);
    void ReportStagingProgress(string runId, string label, int? done = null, int? total = null);
    /// <summary>Announces the run's numbered steps, in order.</summary>
    void BeginChainSteps(string runId, IReadOnlyList<(char TargetType, int TargetId, string Label)> steps);
    void StartStep(string runId, int index);
    void FinishStep(string runId, int index, bool success, string? error = null);
    void Complete(string runId, FileIngestResultDto result);
    void Fail(string runId, string error);
    void AttachPipeRun(string runId, Guid pipeRunId);
    ImportRunDto? Get(string runId);
}
