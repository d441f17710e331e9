/*
 * Runs one collection event by its id, times it, and writes one run log through the event
 * repository. It also expands a chain of targets into the list of events to run for each target.
 * PipeService runs events one by one from that plan, and FileService numbers its tracker steps
 * from it.
 */
using System.Diagnostics;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>Runs collection events (sys_event) and resolves pipe chains into their events.</summary>
public sealed class CollectionService : ICollectionService
{
    private readonly IEventRepository _events;
    private readonly ILogger<CollectionService> _log;

    public CollectionService(IEventRepository events, ILogger<CollectionService> log)
    {
        _events = events;
        _log = log;
    }

    /// <summary>
    /// A failure of the event's SQL, or SQL that is blank, is caught, logged as a warning and put
    /// in Error. The caller gets a result rather than an exception; only cancellation escapes, and
    /// then no run log is written.
    /// </summary>
    public async Task<EventRunResultDto> RunEventLoggedAsync(int eventId, string trigger, string author, CancellationToken ct = default)
    {
        var result = new EventRunResultDto { EventId = eventId, RunUtc = DateTime.UtcNow, Source = "command" };
        var ev = await _events.GetEventAsync(eventId, ct);
        if (ev is null)
        {
            // An unknown event is a failed run with nothing to log against.
            result.Error = $"Event {eventId} not found.";
            return result;
        }
        // The event type is set only for a known event, before the SQL runs, so a failed run still
        // carries it.
        result.EventType = ev.Value.EventType;
        var clock = Stopwatch.StartNew();
        try
        {
            if (string.IsNullOrWhiteSpace(ev.Value.Sql))
                throw new InvalidOperationException($"Event {eventId} has no SQL.");
            await _events.ExecuteEventSqlAsync(ev.Value.Sql, ct);
            result.Success = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Error = ex.Message;
            _log.LogWarning(ex, "Event {EventId} ({Trigger}) failed", eventId, trigger);
        }
        // The duration covers the SQL run only, measured from after the event was read.
        result.DurationMs = (int)clock.ElapsedMilliseconds;
        // CancellationToken.None lets the run log be written once the SQL has finished, even if
        // the request token is cancelled in the meantime.
        await _events.LogEventRunAsync(result, trigger, author, CancellationToken.None);
        return result;
    }

    /// <summary>
    /// Keeps the chain's order, and within each target the order in which the repository returns
    /// its events. A target with no events adds nothing, so an empty chain or eventless targets
    /// give an empty plan.
    /// </summary>
    public async Task<IReadOnlyList<(char TargetType, int TargetId, int EventId, string Label)>> GetChainEventPlanAsync(
        IReadOnlyList<(char TargetType, int TargetId)> chain, CancellationToken ct = default)
    {
        var plan = new List<(char, int, int, string)>();
        foreach (var (type, id) in chain)
            foreach (var (eventId, label) in await _events.GetTargetEventsAsync(type, id, ct))
                plan.Add((type, id, eventId, label));
        return plan;
    }
}
