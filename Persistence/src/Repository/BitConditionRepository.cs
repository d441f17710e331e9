/*
 * Keeps collections in line with the object lists that bit conditions compute. ChangesSql wraps
 * each condition's stored SQL into a changes set of adds and removes against the condition's
 * group. PreviewAsync only reads that set, while RunAsync applies it, recounts the group and logs
 * a successful run, all in one transaction. Failures are logged separately by RecordFailureAsync.
 * AddToGroupAsync adds objects by hand with the same recount. Each call opens its own connection.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Bit conditions in a_bitcondition and their runs in a_bitconditionrun. A condition's SQL (its first
/// column) lists the objects it holds for; its group is the collection whose items a run makes exactly
/// those, keeping the collection's itemcount in step.
/// </summary>
public sealed class BitConditionRepository : IBitConditionRepository
{
    /// <summary>
    /// Shared select for the condition reads, to which callers append an ORDER BY or WHERE. LastRun
    /// is the newest run time, null for a condition never run, and GroupName is empty when the
    /// group is missing.
    /// </summary>
    private const string ConditionColumns = """
        SELECT b.bitconditionid AS Id, b.name::text AS Name, b.description AS Description, b.active AS Active,
               b.collectionid AS GroupId, coalesce(c.name::text, '') AS GroupName,
               (SELECT max(r.ranat) FROM a_bitconditionrun r WHERE r.bitconditionid = b.bitconditionid) AS LastRun
        FROM   a_bitcondition b
        LEFT   JOIN a_collection c ON c.collectionid = b.collectionid
        """;

    /// <summary>
    /// Sets itemcount from the rows themselves rather than adjusting it by the added and removed
    /// counts. It runs after every membership change in this class.
    /// </summary>
    private const string Recount =
        "UPDATE a_collection SET itemcount = (SELECT count(*) FROM a_collectionitem WHERE collectionid = @groupId) WHERE collectionid = @groupId";

    private readonly PgConnectionFactory _pg;

    public BitConditionRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<List<BitConditionDto>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // There is no explicit OpenAsync here, because Dapper opens and closes a connection itself
        // when it is handed a closed one.
        return (await conn.QueryAsync<BitConditionDto>(new CommandDefinition(
            ConditionColumns + " ORDER BY lower(b.name::text), b.bitconditionid", cancellationToken: ct))).AsList();
    }

    public async Task<BitConditionDto?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Null for an unknown id.
        return await conn.QuerySingleOrDefaultAsync<BitConditionDto>(new CommandDefinition(
            ConditionColumns + " WHERE b.bitconditionid = @id", new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// Newest run first, with runid ordering runs that share a ranat; a limit of 0 returns no rows.
    /// </summary>
    public async Task<List<BitConditionRunDto>> GetHistoryAsync(int id, int limit, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // A limit below zero reads as no limit, as LIMIT NULL does.
        return (await conn.QueryAsync<BitConditionRunDto>(new CommandDefinition("""
            SELECT runid AS RunId, bitconditionid AS ConditionId, auth_user::text AS RunBy, ranat AS RanAt,
                   success AS Success, added AS Added, removed AS Removed, message AS Message
            FROM   a_bitconditionrun
            WHERE  bitconditionid = @id
            ORDER  BY ranat DESC, runid DESC
            LIMIT  @limit
            """, new { id, limit = limit < 0 ? (int?)null : limit }, cancellationToken: ct))).AsList();
    }

    public async Task<bool> SetActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // True when the condition exists; setting the value it already has still counts as an
        // updated row.
        return await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE a_bitcondition SET active = @active WHERE bitconditionid = @id", new { id, active }, cancellationToken: ct)) > 0;
    }

    public async Task<bool> GroupExistsAsync(int groupId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM a_collection WHERE collectionid = @groupId)", new { groupId }, cancellationToken: ct));
    }

    public async Task<BitConditionDryRunDto> PreviewAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Throws KeyNotFoundException for an unknown id before the condition's SQL runs.
        var (groupId, sql) = await ConditionAsync(conn, null, id, ct);
        // A read only: there is no transaction and the group stays as it is. For example, holds
        // {A, B} against group {B, C} gives Add [A] and Remove [C].
        var rows = (await conn.QueryAsync<(string Change, string ItemId)>(new CommandDefinition(
            ChangesSql(sql) + " SELECT change, itemid::text FROM changes ORDER BY change, itemid",
            new { groupId }, cancellationToken: ct))).AsList();
        return new BitConditionDryRunDto
        {
            Id = id,
            GroupId = groupId,
            Add = rows.Where(r => r.Change == "add").Select(r => r.ItemId).ToList(),
            Remove = rows.Where(r => r.Change == "remove").Select(r => r.ItemId).ToList(),
        };
    }

    public async Task<BitConditionRunDto> RunAsync(int id, string user, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Reading the condition, changing membership, recounting and logging the run share one
        // transaction, so a failure anywhere leaves both the group and the run log unchanged.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var (groupId, sql) = await ConditionAsync(conn, tx, id, ct);
        // The changes are worked out once, then applied: the removals and the additions.
        var (added, removed) = await conn.QuerySingleAsync<(int, int)>(new CommandDefinition(
            ChangesSql(sql) + """
            , gone AS (
                DELETE FROM a_collectionitem ci USING changes x
                WHERE  x.change = 'remove' AND ci.collectionid = @groupId AND ci.itemid = x.itemid
                RETURNING 1),
              came AS (
                INSERT INTO a_collectionitem (collectionid, itemid)
                SELECT @groupId, x.itemid FROM changes x WHERE x.change = 'add'
                RETURNING 1)
            SELECT (SELECT count(*)::int FROM came), (SELECT count(*)::int FROM gone)
            """, new { groupId }, tx, cancellationToken: ct));
        // The recount is a separate statement because the CTEs' writes are not visible inside the
        // statement that made them.
        await conn.ExecuteAsync(new CommandDefinition(Recount, new { groupId }, tx, cancellationToken: ct));
        // The run row records success true and an empty message; runid and ranat come back from
        // the database through RETURNING. added counts the came rows and removed counts the gone
        // rows, taken from the first and second columns of the select above.
        var run = await conn.QuerySingleAsync<BitConditionRunDto>(new CommandDefinition("""
            INSERT INTO a_bitconditionrun (bitconditionid, auth_user, success, added, removed, message)
            VALUES (@id, @user, true, @added, @removed, '')
            RETURNING runid AS RunId, bitconditionid AS ConditionId, auth_user::text AS RunBy, ranat AS RanAt,
                      success AS Success, added AS Added, removed AS Removed, message AS Message
            """, new { id, user, added, removed }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return run;
    }

    public async Task<int> RecordFailureAsync(int id, string user, string message, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Logged outside any transaction with only the message, so added and removed keep their
        // column defaults. Returns the new run id.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            INSERT INTO a_bitconditionrun (bitconditionid, auth_user, success, message)
            VALUES (@id, @user, false, @message) RETURNING runid
            """, new { id, user, message }, cancellationToken: ct));
    }

    public async Task<int> AddToGroupAsync(int groupId, IReadOnlyCollection<string> objectIds, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // DISTINCT over citext collapses input that differs only in case, and ON CONFLICT skips
        // rows a unique key rejects, so n counts only the rows really inserted. For example, ["A",
        // "a", "B"] with A already a member, under a unique key on collection and item, gives 1.
        var n = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO a_collectionitem (collectionid, itemid)
            SELECT DISTINCT @groupId, o FROM unnest(@objectIds::citext[]) o
            ON CONFLICT DO NOTHING
            """, new { groupId, objectIds = objectIds.ToArray() }, tx, cancellationToken: ct));
        // Recounting in the same transaction keeps itemcount matching the rows just added.
        await conn.ExecuteAsync(new CommandDefinition(Recount, new { groupId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        return n;
    }

    /// <summary>The condition's group and SQL; throws when there is no such condition.</summary>
    private static async Task<(int GroupId, string Sql)> ConditionAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, int id, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<(int, string)?>(new CommandDefinition(
               "SELECT collectionid, sql FROM a_bitcondition WHERE bitconditionid = @id", new { id }, tx, cancellationToken: ct))
           ?? throw new KeyNotFoundException($"Bit condition {id} not found.");

    /// <summary>
    /// A WITH clause ending in <c>changes(change, itemid)</c>: 'add' for each object the condition holds
    /// for that the group lacks, 'remove' for each item of the group it no longer holds for.
    /// </summary>
    private static string ChangesSql(string conditionSql) => $"""
        WITH holds AS MATERIALIZED (
            SELECT DISTINCT v.itemid::citext AS itemid FROM ({conditionSql}) v(itemid) WHERE v.itemid IS NOT NULL),
          changes AS MATERIALIZED (
            SELECT 'add' AS change, h.itemid FROM holds h
            WHERE  NOT EXISTS (SELECT 1 FROM a_collectionitem ci WHERE ci.collectionid = @groupId AND ci.itemid = h.itemid)
            UNION ALL
            SELECT 'remove', ci.itemid FROM a_collectionitem ci
            WHERE  ci.collectionid = @groupId AND NOT EXISTS (SELECT 1 FROM holds h WHERE h.itemid = ci.itemid))
        """;
}
