/*
 * Keeps import runs in a process-wide dictionary keyed by run id; FileService writes to them and
 * readers poll them. Every change goes through Update, which locks the run object. Get copies a
 * run under the same lock, so a reader never sees a change half made. Calls on an unknown run id
 * do nothing, and nothing in this class removes a run once it has begun.
 */
using System.Collections.Concurrent;
using Application.Dtos;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>In-memory import runs for the process; each run is changed under its own lock and read as a copy.</summary>
public sealed class ImportRunTracker : IImportRunTracker
{
    /// <summary>
    /// Run ids are matched exactly, case included.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImportRunDto> _runs = new(StringComparer.Ordinal);

    public string BeginStaging(string? clientRunId, string table)
    {
        // A null or empty client id gets a new id of 32 hex digits. A client id that is reused
        // replaces the earlier run stored under it.
        var runId = string.IsNullOrEmpty(clientRunId) ? Guid.NewGuid().ToString("N") : clientRunId;
        // Status is not set here, so it keeps the DTO's default until Complete or Fail.
        _runs[runId] = new ImportRunDto { Table = table, StartedUtc = DateTime.UtcNow };
        return runId;
    }

    public void ReportStagingProgress(string runId, string label, int? done = null, int? total = null) =>
        Update(runId, r =>
        {
            // All three values are replaced on every report, so a report without counts clears the
            // row counts.
            r.StagingLabel = label;
            r.StagingRowsDone = done;
            r.StagingRowsTotal = total;
        });

    /// <summary>
    /// Replaces any earlier steps with one step per planned event. Target joins the type letter and
    /// the id, so ('x', 12) becomes "x12".
    /// </summary>
    public void BeginChainSteps(string runId, IReadOnlyList<(char TargetType, int TargetId, string Label)> steps) =>
        Update(runId, r => r.Steps = steps
            .Select(s => new ImportRunStepDto { Target = $"{s.TargetType}{s.TargetId}", Label = s.Label })
            .ToList());

    public void StartStep(string runId, int index) =>
        Update(runId, r =>
        {
            // An index outside the steps is ignored, so a step counter that runs past the plan
            // changes nothing.
            if (index < 0 || index >= r.Steps.Count) return;
            r.Steps[index].Status = "running";
            r.Steps[index].StartedUtc = DateTime.UtcNow;
        });

    public void FinishStep(string runId, int index, bool success, string? error = null) =>
        Update(runId, r =>
        {
            // Same bounds rule as StartStep; the error is stored even when it is null, which
            // clears any earlier one.
            if (index < 0 || index >= r.Steps.Count) return;
            r.Steps[index].Status = success ? "succeeded" : "failed";
            r.Steps[index].EndedUtc = DateTime.UtcNow;
            r.Steps[index].Error = error;
        });

    public void Complete(string runId, FileIngestResultDto result) =>
        Update(runId, r =>
        {
            // A run succeeds only if the load succeeded and its pipe did not fail.
            r.Status = result.Success && !result.EventFailed ? "succeeded" : "failed";
            r.EndedUtc = DateTime.UtcNow;
        });

    public void Fail(string runId, string error) =>
        Update(runId, r =>
        {
            // The step that was running when the run failed carries the error.
            foreach (var s in r.Steps.Where(s => s.Status == "running"))
            {
                s.Status = "failed";
                s.EndedUtc = DateTime.UtcNow;
                s.Error = error;
            }
            // Fail can come after Complete, and then it overrides that status and end time.
            r.Status = "failed";
            r.EndedUtc = DateTime.UtcNow;
        });

    /// <summary>
    /// Ids are appended, so one run can hold more than one pipe run.
    /// </summary>
    public void AttachPipeRun(string runId, Guid pipeRunId) =>
        Update(runId, r => r.PipeRunIds.Add(pipeRunId));

    public ImportRunDto? Get(string runId)
    {
        if (!_runs.TryGetValue(runId, out var r)) return null;
        // This is the same lock Update takes, so the copy falls between changes. Steps and pipe
        // run ids are copied into new lists, so later changes do not reach the copy.
        lock (r)
            return new ImportRunDto
            {
                Table = r.Table, Status = r.Status, StartedUtc = r.StartedUtc, EndedUtc = r.EndedUtc,
                Steps = r.Steps.Select(s => new ImportRunStepDto
                {
                    Target = s.Target, Label = s.Label, Status = s.Status,
                    StartedUtc = s.StartedUtc, EndedUtc = s.EndedUtc, Error = s.Error,
                }).ToList(),
                PipeRunIds = [.. r.PipeRunIds],
                ActivePipeName = r.ActivePipeName, StagingLabel = r.StagingLabel,
                StagingRowsDone = r.StagingRowsDone, StagingRowsTotal = r.StagingRowsTotal,
            };
    }

    /// <summary>Changes a known run under its lock; an unknown run id is ignored.</summary>
    private void Update(string runId, Action<ImportRunDto> change)
    {
        if (!_runs.TryGetValue(runId, out var r)) return;
        lock (r) change(r);
    }
}
