using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Collection events (sys_event): reading, running and logging them.</summary>
public interface IEventRepository
{
    /// <summary>The event's type and SQL; null when there is no such event.</summary>
    Task<(string EventType, string Sql)?> GetEventAsync(int eventId, CancellationToken ct = default);

    /// <summary>Runs an event's SQL as one command.</summary>
    Task ExecuteEventSqlAsync(string sql, CancellationToken ct = default);

    /// <summary>Records a run in sys_eventlog and as the event's last run and error.</summary>
    Task LogEventRunAsync(EventRunResultDto run, string trigger, string author, CancellationToken ct = default);

    /// <summary>The events one target runs, in order: an event (<c>E</c>) itself, or the active events of a collection (<c>C</c>).</summary>
    Task<IReadOnlyList<(int EventId, string Label)>> GetTargetEventsAsync(char targetType, int targetId, CancellationToken ct = default);
}
