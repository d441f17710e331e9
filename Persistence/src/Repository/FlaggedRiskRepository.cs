/*
 * Reads and changes flagged risks on a record in Postgres through Dapper. Each method opens its
 * own connection from the factory and disposes it when done. Listing, raising and closing all
 * share the EntrySelect query. EntrySelect ends inside its WHERE clause, so a caller appends
 * either an ORDER BY or an extra AND condition. Raise and close call database functions and then
 * reread the affected row on the same connection. The type list and the Find-event lookup read
 * exposure and sys_event directly.
 */
using Application.Dtos;
using Application.FlaggedRisks;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// Flagged Risks for an exposure (get / raise / close).
/// The data lives in postgres: v_flaggedrisk, with the flag-type LABEL taken from the gazetteer
/// subtype (leading "Flagged " stripped) and raisedby/closedby resolved to a user display name.
/// </summary>
public sealed class FlaggedRiskRepository : IFlaggedRiskRepository
{
    /// <summary>
    /// Label takes the exposure subtype with a leading "Flagged " removed, or the raw type code
    /// when there is no matching exposure row. Each lateral join matches a_user by login after
    /// stripping everything up to the last backslash, case-insensitively. An exact auth_user match
    /// is preferred, then the lowest userid. For raisedby 'CORP\ab12', 'ab12' is compared; with no
    /// user found, RaisedBy is 'ab12' itself. A null status reads as 'open', and both filter
    /// parameters are compared as citext, so letter case does not matter.
    /// </summary>
    private const string EntrySelect = """
        SELECT f.flaggedriskid                                                                  AS "Id",
               f."type"::text                                                                   AS "Type",
               coalesce(regexp_replace(e.subtype::text, '^Flagged ', ''), f."type"::text)       AS "Label",
               nullif(f.note::text, '')                                                         AS "Note",
               coalesce(rb.name, regexp_replace(coalesce(f.raisedby::text, ''), '^.*\\', ''))   AS "RaisedBy",
               f.raised                                                                         AS "Raised",
               lower(coalesce(f.status::text, 'open'))                                          AS "Status",
               CASE WHEN nullif(f.closedby::text, '') IS NULL THEN NULL
                    ELSE coalesce(cb.name, regexp_replace(f.closedby::text, '^.*\\', '')) END   AS "ClosedBy",
               f.closed                                                                         AS "Closed",
               nullif(f.closenote::text, '')                                                    AS "CloseNote"
        FROM   v_flaggedrisk f
        LEFT   JOIN exposure e ON e.cref = f."type"
        LEFT   JOIN LATERAL (
                   SELECT nullif(trim(a.name::text), '') AS name FROM a_user a
                   WHERE  lower(regexp_replace(a.auth_user::text, '^.*\\', ''))
                        = lower(regexp_replace(coalesce(f.raisedby::text, ''), '^.*\\', ''))
                   ORDER  BY (a.auth_user = f.raisedby) DESC, a.userid LIMIT 1
               ) rb ON true
        LEFT   JOIN LATERAL (
                   SELECT nullif(trim(a.name::text), '') AS name FROM a_user a
                   WHERE  nullif(f.closedby::text, '') IS NOT NULL
                     AND  lower(regexp_replace(a.auth_user::text, '^.*\\', ''))
                        = lower(regexp_replace(f.closedby::text, '^.*\\', ''))
                   ORDER  BY (a.auth_user = f.closedby) DESC, a.userid LIMIT 1
               ) cb ON true
        WHERE  f.recordid = (@recordId::text)::citext AND f."table" = (@table::text)::citext
        """;

    /// <summary>
    /// Each method creates and opens a fresh connection from this factory; no connection is kept
    /// between calls.
    /// </summary>
    private readonly PgConnectionFactory _pg;
    public FlaggedRiskRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>All flag types from the gazetteer ('Flagged_Risk_*' crefs in exposure), active only,
    /// in the gazetteer's order. Descriptions are passed through FlaggedRiskRules.HelpText before
    /// they are returned.</summary>
    public async Task<List<FlaggedRiskTypeDto>> GetTypesAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        const string sql = """
            SELECT e.cref::text                                                            AS "Type",
                   regexp_replace(coalesce(e.subtype::text, e.cref::text), '^Flagged ', '') AS "Label",
                   coalesce(e.description::text, '')                                       AS "Description",
                   coalesce(e.category::text, '')                                          AS "Category"
            FROM   exposure e
            WHERE  e.active AND e.cref LIKE 'Flagged\_Risk\_%'
            ORDER  BY e."order" NULLS LAST, e.cref
            """;
        // The query result is materialised into a list so its items can be edited in place below.
        var types = (await conn.QueryAsync<FlaggedRiskTypeDto>(new CommandDefinition(sql, cancellationToken: ct))).AsList();
        // Descriptions are rewritten after the query, so callers never see the raw gazetteer text.
        foreach (var t in types) t.Description = FlaggedRiskRules.HelpText(t.Description);
        return types;
    }

    /// <summary>Does a race appGroupId exist?</summary>
    public async Task<bool> AppGroupExistsAsync(string recordId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The id is compared as text on both sides, so any string is accepted and a nonexistent id
        // simply yields false.
        return await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition("SELECT EXISTS (SELECT 1 FROM appgroup g WHERE g.appgroupid::text = @recordId::text)",
                new { recordId }, cancellationToken: ct));
    }

    public async Task<List<FlaggedRiskDto>> GetAsync(string table, string recordId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Open flags come first, then newer raised dates, with the higher id breaking ties. Two
        // flags raised at the same moment therefore list the later-inserted one first.
        const string sql = EntrySelect + "\nORDER  BY (lower(coalesce(f.status::text, 'open')) = 'open') DESC, f.raised DESC, f.flaggedriskid DESC";
        var rows = await conn.QueryAsync<FlaggedRiskDto>(
            new CommandDefinition(sql, new { table, recordId }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>Raise via the database function cv_flaggedrisk_raise. Returns the raised row.</summary>
    public async Task<FlaggedRiskDto> RaiseAsync(string table, string recordId, string type,
        string? note, string author, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The database function returns the new flaggedriskid, which is used to reread the full
        // row below.
        var newId = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition("SELECT cv_flaggedrisk_raise(@table::text, @recordId::text, @type::text, @note::text, @author::text)",
                new { table, recordId, type, note, author }, cancellationToken: ct));

        // The appended AND continues EntrySelect's WHERE, so the row must also match the same
        // table and recordId. QuerySingleAsync throws unless exactly one row comes back.
        const string sql = EntrySelect + "\n  AND  f.flaggedriskid = @id";
        return await conn.QuerySingleAsync<FlaggedRiskDto>(
            new CommandDefinition(sql, new { table, recordId, id = newId }, cancellationToken: ct));
    }

    /// <summary>Close via cv_flaggedrisk_close (stamps closedby + optional closenote).
    /// Returns the updated row, or null if the function reported no match.</summary>
    public async Task<FlaggedRiskDto?> CloseAsync(string table, string recordId, int id, string author,
        string? note, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The function's boolean result alone decides whether a row is returned.
        var ok = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition("SELECT cv_flaggedrisk_close(@table::text, @recordId::text, @id, @author::text, @note::text)",
                new { table, recordId, id, author, note }, cancellationToken: ct));
        // A false result returns null without running the reread query.
        if (!ok) return null;

        // This repeats the Raise reread, now keyed by the id the caller passed in.
        const string sql = EntrySelect + "\n  AND  f.flaggedriskid = @id";
        return await conn.QuerySingleAsync<FlaggedRiskDto>(
            new CommandDefinition(sql, new { table, recordId, id }, cancellationToken: ct));
    }

    /// <summary>Resolve a flag type's Find event id: the 'Scheduled Exposure' sys_event whose setref
    /// is FlaggedRiskRules.FindEventSetRef(type). First match wins (eventid).
    /// Null → no Find event.</summary>
    public async Task<int?> GetFindEventIdAsync(string type, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Several events may share a setref, so ordering by eventid and taking one makes the
        // chosen id stable.
        const string sql = """
            SELECT eventid FROM sys_event
            WHERE  eventtype::text = 'Scheduled Exposure' AND setref::text = @setRef
            ORDER  BY eventid LIMIT 1
            """;
        // With no matching row, ExecuteScalarAsync yields null for int?, which callers read as "no
        // Find event".
        return await conn.ExecuteScalarAsync<int?>(
            new CommandDefinition(sql, new { setRef = FlaggedRiskRules.FindEventSetRef(type) }, cancellationToken: ct));
    }

    /// <summary>Race risk refresh: cv_risk_refresh_appgroup recalculates risk for ONE race.
    /// Returns the function's progress text, or empty.</summary>
    public async Task<string> RefreshAppGroupRiskAsync(int appGroupId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The command timeout is raised to 120 seconds for this recalculation.
        var progress = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition("SELECT cv_risk_refresh_appgroup(@appGroupId)",
                new { appGroupId }, commandTimeout: 120, cancellationToken: ct));
        // A null result from the function becomes an empty string, so callers never receive null.
        return progress ?? "";
    }
}
