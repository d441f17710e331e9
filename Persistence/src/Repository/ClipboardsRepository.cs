/*
 * Manages clipboards, which are a_collection rows whose collection class has classref _ClipBoards,
 * and their member rows in a_collectionitem. Reads open one connection per call. Every change to
 * members goes through ChangeAsync, which runs the change and then the Recount update in one
 * transaction, so the stored itemcount matches the member rows once it commits. Ownership checks
 * and the set of other users' clipboards come from WorkspaceSetSql, and an import reads the item
 * SQL that ViewClipboardSources holds for the user's last view. The change methods take only a
 * collection id and make no ownership check of their own.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// Clipboards in a_collection (the _ClipBoards class, owned through auth_user) and their items in
/// a_collectionitem; each change keeps the collection's itemcount in step. An import takes the
/// items of the user's last view from <see cref="ViewClipboardSources"/>.
/// </summary>
public sealed class ClipboardsRepository : IClipboardsRepository
{
    /// <summary>
    /// Count is worked out live from a_collectionitem rather than read from the stored itemcount,
    /// and name and owner are cast to text so they map as strings; each caller appends its own
    /// WHERE and ORDER BY.
    /// </summary>
    private const string ClipboardColumns = """
        SELECT c.collectionid AS Id, coalesce(c.name::text, '') AS Name, c.auth_user::text AS Owner,
               (SELECT count(*)::int FROM a_collectionitem i WHERE i.collectionid = c.collectionid) AS Count
        FROM   a_collection c
        """;

    /// <summary>
    /// Sets itemcount to the true number of member rows; ChangeAsync runs it after every change,
    /// inside the same transaction.
    /// </summary>
    private const string Recount =
        "UPDATE a_collection SET itemcount = (SELECT count(*) FROM a_collectionitem WHERE collectionid = @id) WHERE collectionid = @id";

    private readonly PgConnectionFactory _pg;
    private readonly ViewClipboardSources _sources;

    public ClipboardsRepository(PgConnectionFactory pg, ViewClipboardSources sources)
    {
        _pg = pg;
        _sources = sources;
    }

    /// <summary>
    /// True only when OwnerAsync reports the caller as the owner; any other owner result counts as
    /// not the user's.
    /// </summary>
    public async Task<bool> IsUsersAsync(int id, string user, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        return await WorkspaceSetSql.OwnerAsync(conn, id, user, ct) == WorkspaceSetOwner.Caller;
    }

    public async Task<List<ClipboardDto>> GetMineAsync(string user, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Only clipboards with a non-blank owner equal to the user, ignoring case, sorted by
        // lower-cased name and then id.
        return (await conn.QueryAsync<ClipboardDto>(new CommandDefinition(
            ClipboardColumns + """
             WHERE c.collectionclassid IN (SELECT ws.collectionclassid FROM a_collectionclass ws WHERE ws.classref = '_ClipBoards')
               AND btrim(coalesce(c.auth_user, '')) <> '' AND c.auth_user = @user::citext
             ORDER BY lower(c.name::text), c.collectionid
            """, new { user }, cancellationToken: ct))).AsList();
    }

    public async Task<List<ClipboardDto>> GetOthersAsync(string user, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // The OthersSet condition takes its user as the parameter WsUser, so the argument object
        // uses that name rather than user.
        return (await conn.QueryAsync<ClipboardDto>(new CommandDefinition(
            ClipboardColumns + " WHERE " + WorkspaceSetSql.OthersSet + " ORDER BY c.auth_user, lower(c.name::text), c.collectionid",
            new { WsUser = user }, cancellationToken: ct))).AsList();
    }

    public async Task<int> CountAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Counts member rows directly, not the stored itemcount.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM a_collectionitem WHERE collectionid = @id", new { id }, cancellationToken: ct));
    }

    public async Task<List<string>> GetIdsAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Item ids come back as text in itemid order.
        return (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT itemid::text FROM a_collectionitem WHERE collectionid = @id ORDER BY itemid", new { id }, cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Returns how many member rows were deleted.
    /// </summary>
    public Task<int> ClearAsync(int id, CancellationToken ct = default)
        => ChangeAsync(id, "DELETE FROM a_collectionitem WHERE collectionid = @id", new { id }, ct);

    /// <summary>
    /// The ids are passed as a citext array, so they match regardless of case and ids not in the
    /// clipboard are ignored; removing "a" and "B" from a clipboard holding A and c deletes one row
    /// and returns 1.
    /// </summary>
    public Task<int> RemoveAsync(int id, IReadOnlyCollection<string> itemIds, CancellationToken ct = default)
        => ChangeAsync(id, "DELETE FROM a_collectionitem WHERE collectionid = @id AND itemid = ANY(@itemIds::citext[])",
            new { id, itemIds = itemIds.ToArray() }, ct);

    /// <summary>
    /// Copies the source's items into the target, and ON CONFLICT DO NOTHING skips rows that would
    /// violate a constraint; with source {1, 2, 3} and target {2}, items 1 and 3 are inserted, 2 is
    /// returned and the target's itemcount becomes 3. The source is left as it was and only the
    /// target is recounted.
    /// </summary>
    public Task<int> MergeAsync(int sourceId, int targetId, CancellationToken ct = default)
        => ChangeAsync(targetId, """
            INSERT INTO a_collectionitem (collectionid, itemid)
            SELECT @id, s.itemid FROM a_collectionitem s WHERE s.collectionid = @sourceId
            ON CONFLICT DO NOTHING
            """, new { id = targetId, sourceId }, ct);

    /// <summary>
    /// Null when no last view is held for the user.
    /// </summary>
    public (string ItemType, int Count)? LastView(string user)
        => _sources.Get(user) is { } s ? (s.ItemType, s.Count) : null;

    public Task<int> ImportLastViewAsync(int id, string user, CancellationToken ct = default)
    {
        // The view's SQL is the renderer's own; its first column is the item id.
        var source = _sources.Get(user);
        // With no last view no SQL runs and no recount happens; the result is 0.
        if (source is null) return Task.FromResult(0);
        // The view SQL becomes a subquery whose first column is named itemid; null ids are dropped
        // and DISTINCT removes repeats before the insert.
        return ChangeAsync(id, $"""
            INSERT INTO a_collectionitem (collectionid, itemid)
            SELECT DISTINCT @id, v.itemid::citext FROM ({source.ItemsSql}) v(itemid)
            WHERE v.itemid IS NOT NULL
            ON CONFLICT DO NOTHING
            """, new { id }, ct);
    }

    /// <summary>Runs one change to a collection's items and recounts it, in one transaction.</summary>
    private async Task<int> ChangeAsync(int id, string sql, object args, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The change and the recount commit together; if either throws, the transaction is
        // disposed without a commit and neither takes effect.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(sql, args, tx, cancellationToken: ct));
        // Recounts the id given to ChangeAsync, which for a merge is the target.
        await conn.ExecuteAsync(new CommandDefinition(Recount, new { id }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // The count returned is the change's affected rows, not anything from the recount.
        return n;
    }
}
