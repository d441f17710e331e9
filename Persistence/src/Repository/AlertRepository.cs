/*
 * Reads a user's unread alerts from a_alert and marks them read, each call on its own connection.
 * Both methods treat an alert as unread while readon is null. Marking sets readon to the
 * database's local timestamp, so a second mark-all call changes nothing.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>A user's alerts, as the "alert-post" function writes them into a_alert.</summary>
public sealed class AlertRepository : IAlertRepository
{
    private readonly PgConnectionFactory _pg;

    public AlertRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>The user's unread alerts, newest first.</summary>
    public async Task<List<AlertDto>> GetUnreadAsync(string authUserId, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The user match is case-insensitive through citext, and alertid orders alerts created at
        // the same moment. Missing text becomes empty strings and a missing sticky flag becomes
        // false.
        const string sql = """
            SELECT alertid                   AS "Id",
                   coalesce(title, '')       AS "Title",
                   coalesce(message, '')     AS "Message",
                   coalesce(url, '')         AS "Url",
                   coalesce(sticky, false)   AS "Sticky",
                   created                   AS "Created"
            FROM   a_alert
            WHERE  userid = @authUserId::citext AND readon IS NULL
            ORDER  BY created DESC, alertid DESC
            """;
        return [.. await conn.QueryAsync<AlertDto>(new CommandDefinition(sql, new { authUserId }, cancellationToken: ct))];
    }

    /// <summary>Marks every unread alert of the user read.</summary>
    public async Task MarkAllReadAsync(string authUserId, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE a_alert SET readon = localtimestamp WHERE userid = @authUserId::citext AND readon IS NULL",
            new { authUserId }, cancellationToken: ct));
    }
}
