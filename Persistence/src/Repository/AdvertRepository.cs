/*
 * Reads and writes startup adverts with Dapper over PostgreSQL, and every method opens a fresh
 * connection from the factory. A user sees at most one advert at a time, the first one they have
 * not dismissed. Dismissals are rows keyed by advert and user, and the admin views count them. The
 * admin reads share one select whose coalesces turn missing values into empty strings, false and
 * zero. The admin update leaves every null field unchanged.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>The startup adverts (a_advert) and who has dismissed which (a_advertdismissal).</summary>
public sealed class AdvertRepository : IAdvertRepository
{
    /// <summary>
    /// Source of a new connection for each call; no connection is kept between calls.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    public AdvertRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Shared head of both admin queries, with no WHERE or ORDER BY, so each caller appends its
    /// own. Dismissals counts the dismissal rows of each advert, so an advert nobody has dismissed
    /// shows 0.
    /// </summary>
    private const string AdminSelect = """
        SELECT a.advertid                  AS "Id",
               coalesce(a.title, '')       AS "Title",
               coalesce(a.body, '')        AS "Body",
               coalesce(a.url, '')         AS "Url",
               coalesce(a.active, false)   AS "Active",
               a.startdate::timestamp      AS "StartDate",
               a.enddate::timestamp        AS "EndDate",
               coalesce(a."order", 0)      AS "Order",
               (SELECT count(*)::int FROM a_advertdismissal d WHERE d.advertid = a.advertid) AS "Dismissals"
        FROM   a_advert a
        """;

    /// <summary>
    /// The first active advert whose dates take in today and that the user has not dismissed, by
    /// order then id; an empty advert (Id 0) when there is none.
    /// </summary>
    public async Task<AdvertDto> GetTodayAsync(string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Dates compare against the database's current_date, and a null start or end leaves that
        // side open. For example, an advert with no start date and an end date of yesterday is
        // excluded. The user match is case-insensitive through citext.
        const string sql = """
            SELECT a.advertid AS "Id", coalesce(a.title, '') AS "Title", coalesce(a.body, '') AS "Body", coalesce(a.url, '') AS "Url"
            FROM   a_advert a
            WHERE  coalesce(a.active, false)
              AND  (a.startdate IS NULL OR a.startdate <= current_date)
              AND  (a.enddate IS NULL OR a.enddate >= current_date)
              AND  NOT EXISTS (SELECT 1 FROM a_advertdismissal d WHERE d.advertid = a.advertid AND d.auth_user = @authUser::citext)
            ORDER  BY coalesce(a."order", 0), a.advertid
            LIMIT  1
            """;
        // Dapper gives null when no row matches, and a default-constructed advert replaces it so
        // callers never receive null.
        return await conn.QueryFirstOrDefaultAsync<AdvertDto>(new CommandDefinition(sql, new { authUser }, cancellationToken: ct))
               ?? new AdvertDto();
    }

    /// <summary>The user does not see the advert again; dismissing it twice keeps the first time.</summary>
    public async Task DismissAsync(int advertId, string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The row is selected from a_advert, so an unknown advert id inserts nothing and raises no
        // error. The conflict clause needs a unique key over advert and user.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO a_advertdismissal (advertid, auth_user)
            SELECT advertid, @authUser FROM a_advert WHERE advertid = @advertId
            ON CONFLICT (advertid, auth_user) DO NOTHING
            """, new { advertId, authUser }, cancellationToken: ct));
    }

    public async Task<IReadOnlyList<AdvertAdminDto>> ListAdminAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Uses the same order as the user query, order then id, so admins see the adverts in the
        // sequence users would meet them.
        return [.. await conn.QueryAsync<AdvertAdminDto>(new CommandDefinition(
            AdminSelect + "\nORDER BY coalesce(a.\"order\", 0), a.advertid", cancellationToken: ct))];
    }

    public async Task<AdvertAdminDto?> GetAdminAsync(int advertId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Null when no advert has the id.
        return await conn.QueryFirstOrDefaultAsync<AdvertAdminDto>(new CommandDefinition(
            AdminSelect + "\nWHERE a.advertid = @advertId", new { advertId }, cancellationToken: ct));
    }

    /// <summary>Writes the members given; a null member keeps the stored value.</summary>
    public async Task<bool> UpdateAdminAsync(int advertId, AdvertAdminUpdateDto update, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The dates are cast to date, so any time of day in the update is dropped. Because null
        // means keep, this update cannot set a field back to null.
        var rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE a_advert
            SET    title     = coalesce(@Title, title),
                   body      = coalesce(@Body, body),
                   url       = coalesce(@Url, url),
                   active    = coalesce(@Active, active),
                   startdate = coalesce(@StartDate::date, startdate),
                   enddate   = coalesce(@EndDate::date, enddate),
                   "order"   = coalesce(@Order, "order")
            WHERE  advertid = @advertId
            """, new { advertId, update.Title, update.Body, update.Url, update.Active, update.StartDate, update.EndDate, update.Order },
            cancellationToken: ct));
        // False when no advert has the id.
        return rows > 0;
    }
}
