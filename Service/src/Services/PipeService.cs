/*
 * Runs a pipe's steps in position order. The collection service expands each step's target into
 * events and runs them one at a time. The first failure ends the step and the whole run. Runs live
 * in a static dictionary, so a run started in one scope, such as FileService's background scope,
 * can be read from another by its id. Each run object is also its own lock: every change to a run
 * and every copy of it take that lock, so readers get consistent copies while the run goes on.
 */
using System.Collections.Concurrent;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// Pipes (a_pipe): runs each step's events in order through <see cref="ICollectionService"/> and keeps
/// the runs in memory for the process, so any scope can read a run's status by its id.
/// </summary>
public sealed class PipeService : IPipeService
{
    /// <summary>
    /// Static and process-wide: every PipeService instance shares it, and nothing here removes a
    /// run.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, PipeRunDto> Runs = new();

    private readonly IPipeRepository _repo;
    private readonly ICollectionService _events;
    private readonly ILogger<PipeService> _log;

    public PipeService(IPipeRepository repo, ICollectionService events, ILogger<PipeService> log)
    {
        _repo = repo;
        _events = events;
        _log = log;
    }

    public Task<IReadOnlyList<PipeSummaryDto>> ListPipesByTypeAsync(string pipeType, CancellationToken ct = default)
        => _repo.ListByTypeAsync(pipeType, ct);

    public async Task<PipeDto?> GetAsync(int pipeId, CancellationToken ct = default)
        => (await _repo.GetAsync(pipeId, ct))?.Pipe;

    public async Task<PipeRunDto?> RunPipeNowAsync(int pipeId, string trigger, CancellationToken ct,
        Action<int>? onEventStart = null, Action<EventRunResultDto>? onEventDone = null, string? author = null)
    {
        // An unknown pipe id gives null, with nothing run or stored.
        var found = await _repo.GetAsync(pipeId, ct);
        if (found is null) return null;
        var (pipe, name) = found.Value;

        // The run's steps are taken in position order, so they follow the pipe's running order
        // whatever order the pipe holds them in.
        var run = new PipeRunDto
        {
            RunId = Guid.NewGuid(), PipeId = pipeId, PipeName = name, Status = "running", StartedUtc = DateTime.UtcNow,
            Steps = pipe.Steps.OrderBy(s => s.Position).Select(s => new PipeRunStepDto
            {
                Position = s.Position, TargetType = s.TargetType, TargetId = s.TargetId,
            }).ToList(),
        };
        // The run is stored before any step starts, so GetRunAsync sees it as running while it
        // goes on.
        Runs[run.RunId] = run;
        _log.LogInformation("Pipe {PipeId} \"{Name}\" run {RunId} started ({Trigger})", pipeId, name, run.RunId, trigger);

        var status = "completed";
        foreach (var step in run.Steps)
        {
            // Cancellation is checked only between steps; it ends the run as "stopped" and leaves
            // later steps unstarted. A cancellation during a step is caught below instead and
            // marks that step and the run as failed.
            if (ct.IsCancellationRequested) { status = "stopped"; break; }
            var type = PipeStepDto.Kind(step.TargetType);
            string? error = null;
            lock (run)
            {
                step.Phase = "running";
                step.StartedUtc = DateTime.UtcNow;
            }
            try
            {
                var plan = await _events.GetChainEventPlanAsync([(type, step.TargetId)], ct);
                // The step's label is its events' labels joined by ", ", or null when the target
                // has no events. Such a step runs nothing and succeeds.
                lock (run) step.TargetLabel = plan.Count == 0 ? null : string.Join(", ", plan.Select(p => p.Label));
                foreach (var p in plan)
                {
                    // The callbacks receive the event id before each event and its result after
                    // it; FileService counts its tracker steps with them.
                    onEventStart?.Invoke(p.EventId);
                    // With no author given, runs are logged as by "system".
                    var result = await _events.RunEventLoggedAsync(p.EventId, trigger, author ?? "system", ct);
                    onEventDone?.Invoke(result);
                    // The first failed event ends the step and the run.
                    if (!result.Success) { error = result.Error; break; }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown while planning or running ends the step with the exception's
                // message, just as a failed result does.
                _log.LogWarning(ex, "Pipe {PipeId} run {RunId}: step {Position} failed", pipeId, run.RunId, step.Position);
                error = ex.Message;
            }

            lock (run)
            {
                step.Success = error is null;
                step.Phase = error is null ? "done" : "failed";
                step.Error = error;
                step.EndedUtc = DateTime.UtcNow;
            }
            // A failed step ends the run, and later steps are left untouched.
            if (error is not null) { status = "failed"; break; }
        }

        lock (run)
        {
            run.Status = status;
            run.FinishedUtc = DateTime.UtcNow;
        }
        _log.LogInformation("Pipe {PipeId} \"{Name}\" run {RunId} {Status}", pipeId, name, run.RunId, status);
        // The caller gets a copy, so nothing it does changes the stored run.
        return Copy(run);
    }

    /// <summary>
    /// Completes synchronously; an unknown id gives null.
    /// </summary>
    public Task<PipeRunDto?> GetRunAsync(Guid runId, CancellationToken ct = default)
        => Task.FromResult(Runs.TryGetValue(runId, out var run) ? Copy(run) : null);

    /// <summary>A copy taken under the run's lock, so a reader never sees a half-changed run.</summary>
    private static PipeRunDto Copy(PipeRunDto r)
    {
        // Each step is copied into a new object, so the copy shares nothing with the stored run.
        lock (r)
            return new PipeRunDto
            {
                RunId = r.RunId, PipeId = r.PipeId, PipeName = r.PipeName, Status = r.Status,
                StartedUtc = r.StartedUtc, FinishedUtc = r.FinishedUtc,
                Steps = r.Steps.Select(s => new PipeRunStepDto
                {
                    Position = s.Position, TargetType = s.TargetType, TargetId = s.TargetId, TargetLabel = s.TargetLabel,
                    Phase = s.Phase, Success = s.Success, StartedUtc = s.StartedUtc, EndedUtc = s.EndedUtc, Error = s.Error,
                }).ToList(),
            };
    }
}
