/*
 * Reads sys_event rows, runs an event's stored SQL, records each run in sys_eventlog and on the
 * event itself, and resolves a pipe step target to the events it stands for. Each method opens its
 * own connection, and no transaction spans two calls.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>sys_event rows: their SQL, their runs and the events a pipe target stands for.</summary>
public sealed class EventRepository : IEventRepository
{
    private readonly PgConnectionFactory _pg;

    public EventRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<(string EventType, string Sql)?> GetEventAsync(int eventId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // coalesce turns a null type or SQL into an empty string, so a found event never yields
        // nulls; an unknown id gives no rows and so null.
        var rows = (await conn.QueryAsync<(string EventType, string Sql)>(new CommandDefinition(
            "SELECT coalesce(eventtype::text, ''), coalesce(sql::text, '') FROM sys_event WHERE eventid = @eventId",
            new { eventId }, cancellationToken: ct))).AsList();
        return rows.Count == 0 ? null : rows[0];
    }

    public async Task ExecuteEventSqlAsync(string sql, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // An event may run for a long time, so no command timeout applies.
        await conn.ExecuteAsync(new CommandDefinition(sql, commandTimeout: 0, cancellationToken: ct));
    }

    public async Task LogEventRunAsync(EventRunResultDto run, string trigger, string author, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Both statements go in one batch; the update stamps lastrun and overwrites error with
        // this run's error, so a run whose Error is null clears the previous one.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO sys_eventlog (eventid, trigger, author, runutc, success, error, durationms)
            VALUES (@EventId, @trigger, @author, @RunUtc, @Success, @Error, @DurationMs);
            UPDATE sys_event SET lastrun = @RunUtc, error = @Error WHERE eventid = @EventId;
            """, new { run.EventId, trigger, author, run.RunUtc, run.Success, run.Error, run.DurationMs },
            cancellationToken: ct));
    }

    public async Task<IReadOnlyList<(int EventId, string Label)>> GetTargetEventsAsync(char targetType, int targetId,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // targetType is upper-cased, so 'e' and 'c' work too; 'E' gives the one event, labelled by
        // its description or else its event type, and 'C' gives a collection's active events.
        var sql = char.ToUpperInvariant(targetType) switch
        {
            'E' => """
                SELECT eventid, coalesce(nullif(description::text, ''), coalesce(eventtype::text, ''))
                FROM   sys_event WHERE eventid = @targetId
                """,
            'C' => """
                SELECT eventid, coalesce(nullif(description::text, ''), coalesce(eventtype::text, ''))
                FROM   sys_event
                WHERE  collectionid = @targetId AND coalesce(active, false)
                ORDER  BY coalesce(nullif("order"::text, '')::int, 0), eventid
                """,
            _ => null,
        };
        // Any other kind of target stands for no events.
        if (sql is null) return [];
        // The untyped tuple maps the two columns by position.
        return (await conn.QueryAsync<(int, string)>(new CommandDefinition(sql, new { targetId }, cancellationToken: ct))).AsList();
    }
}
