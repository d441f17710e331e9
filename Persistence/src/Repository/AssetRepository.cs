/*
 * Asset reads and one collection update; each opens its own PostgreSQL connection and passes no
 * cancellation token. Asset ids match case-insensitively through citext. A blank id returns before
 * any connection opens: lists come back empty, DTOs carry only the given id, and the model spec is
 * null. Edit rights are worked out here by comparing the caller's role id with EditorRole.
 * Collection membership is keyed by an item id that may differ from the asset id.
 */
using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// An asset's views: its as-is applications (appastasis) and their vulnerabilities, its to-be
/// applications (appasttobe), its access log, its collections and its model's specification.
/// A blank asset id finds nothing.
/// </summary>
public sealed class AssetRepository : IAssetRepository
{
    /// <summary>The lowest role that may change an asset's lists: editor, as the RequireEditor policy.</summary>
    private const int EditorRole = 4;

    private readonly PgConnectionFactory _pg;

    public AssetRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<List<AssetAsIsItemDto>> GetAsIsAsync(string? assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return [];
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // Grouping by application collapses the several appasis rows an application may have into
        // one row. max picks one vendor, version and group name per application, and the sort
        // ignores case.
        const string sql = """
            SELECT s.applicationid::text                AS "ApplicationId",
                   coalesce(max(c.vendor::text), '')    AS "Vendor",
                   coalesce(max(c.version), '')         AS "Version",
                   coalesce(max(g.appgroupname::text), '') AS "AppGroupName"
            FROM   appastasis s
            LEFT   JOIN appasis c     ON c.applicationid = s.applicationid
            LEFT   JOIN application a ON a.applicationid = s.applicationid
            LEFT   JOIN appgroup g    ON g.appgroupid    = a.appgroupid
            WHERE  s.assetid = @assetId::citext
            GROUP  BY s.applicationid
            ORDER  BY lower(s.applicationid::text)
            """;
        return [.. await conn.QueryAsync<AssetAsIsItemDto>(sql, new { assetId })];
    }

    public async Task<List<AssetAppVulnerabilityDto>> GetAsIsVulnerabilitiesAsync(string? assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return [];
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // DISTINCT drops repeats when the asset lists an application more than once. The inner
        // join leaves out applications with no known vulnerability, and rows sort by application
        // id, then CVE id.
        const string sql = """
            SELECT DISTINCT v.applicationid::text AS "ApplicationId", v.cveid::text AS "CveId",
                   coalesce(v.severity, '') AS "Severity", coalesce(v.title, '') AS "Title"
            FROM   appastasis s
            JOIN   appvulnerability v ON v.applicationid = s.applicationid
            WHERE  s.assetid = @assetId::citext
            ORDER  BY 1, 2
            """;
        return [.. await conn.QueryAsync<AssetAppVulnerabilityDto>(sql, new { assetId })];
    }

    public async Task<AssetApplicationsDto> GetApplicationsAsync(string? assetId, int roleId)
    {
        // CanEdit is set before the blank check, so even a blank id reports edit rights by role.
        // For example, role 4 or above gives true and role 3 gives false.
        var dto = new AssetApplicationsDto { AssetId = assetId ?? "", CanEdit = roleId >= EditorRole };
        if (string.IsNullOrWhiteSpace(assetId)) return dto;
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // Two queries on one connection, as-is then to-be; each list is distinct and sorted.
        dto.AsIs = [.. await conn.QueryAsync<string>(
            "SELECT DISTINCT applicationid::text FROM appastasis WHERE assetid = @assetId::citext ORDER BY 1", new { assetId })];
        dto.ToBe = [.. await conn.QueryAsync<string>(
            "SELECT DISTINCT applicationid::text FROM appasttobe WHERE assetid = @assetId::citext ORDER BY 1", new { assetId })];
        return dto;
    }

    public async Task<AssetAccessLogDto> GetAccessLogAsync(string? assetId)
    {
        // A null id becomes an empty AssetId rather than null.
        var dto = new AssetAccessLogDto { AssetId = assetId ?? "" };
        if (string.IsNullOrWhiteSpace(assetId)) return dto;
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // Entries come newest first, and a missing user id reads as an empty string.
        dto.Entries = [.. await conn.QueryAsync<AssetAccessEntryDto>("""
            SELECT coalesce(userid::text, '') AS "UserId", accessedon AS "AccessedOn"
            FROM   assetaccesslog WHERE assetid = @assetId::citext
            ORDER  BY accessedon DESC
            """, new { assetId })];
        return dto;
    }

    /// <summary>Every collection, each marked when the asset's item is in it.</summary>
    public async Task<AssetCollectionsDto> GetCollectionsAsync(string? assetId, string? itemRef, int roleId, bool devMode)
    {
        // A non-blank itemRef replaces the asset id, and the result is trimmed. For example, asset
        // "PC1" with item ref " X9 " gives "X9".
        var itemId = ItemId(assetId, itemRef);
        var dto = new AssetCollectionsDto { ItemId = itemId, CanEdit = roleId >= EditorRole };
        if (itemId.Length == 0) return dto;
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // Every collection is listed, not only the ones holding the item, and Member marks those
        // that do. Rows sort by class name, then order, then name.
        var rows = await conn.QueryAsync<AssetCollectionDto>("""
            SELECT c.collectionid AS "CollectionId", coalesce(c.name::text, '') AS "Name",
                   coalesce(cc.name::text, '') AS "ClassName",
                   EXISTS (SELECT 1 FROM a_collectionitem i WHERE i.collectionid = c.collectionid AND i.itemid = @itemId::citext) AS "Member"
            FROM   a_collection c
            LEFT   JOIN a_collectionclass cc ON cc.collectionclassid = c.collectionclassid
            ORDER  BY lower(coalesce(cc.name::text, '')), coalesce(c."order", 0), lower(coalesce(c.name::text, ''))
            """, new { itemId });
        foreach (var r in rows)
        {
            // The id is turned into text with the invariant culture, so the text
            // ControlledRowEditRules receives, such as "-5", does not depend on the server's
            // culture.
            r.Controlled = ControlledRowEditRules.IsControlledId(r.CollectionId.ToString(System.Globalization.CultureInfo.InvariantCulture));
            dto.Collections.Add(r);
        }
        return dto;
    }

    /// <summary>
    /// Puts the asset's item in the collections asked for and takes it out of every other one;
    /// outside development mode a controlled collection keeps or lacks the item as it did.
    /// </summary>
    public async Task UpdateCollectionsAsync(string? assetId, AssetCollectionUpdateRequest req, bool devMode)
    {
        // An item ref in the request overrides the asset id, and a blank result changes nothing.
        var itemId = ItemId(assetId, req.ItemRef);
        if (itemId.Length == 0) return;
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // The delete and the insert run in one transaction, so membership is never seen
        // half-updated.
        await using var tx = await conn.BeginTransactionAsync();
        // Duplicate ids are dropped. An empty list removes the item from every collection it is
        // allowed to leave.
        var ids = req.CollectionIds.Distinct().ToArray();
        // Outside development mode, only collections with id -1 or above are touched, and those
        // below -1 keep the item as they had it. For example, with ids [3] and the item in 3, 5
        // and -7, a non-development call removes it from 5 only.
        await conn.ExecuteAsync("""
            DELETE FROM a_collectionitem
            WHERE  itemid = @itemId::citext AND NOT (collectionid = ANY (@ids)) AND (@devMode OR collectionid >= -1)
            """, new { itemId, ids, devMode }, tx);
        // Joining a_collection skips ids that have no collection, and outside development mode ids
        // below -1 are not added. NOT EXISTS leaves existing memberships alone, so sending the
        // same list again adds nothing.
        await conn.ExecuteAsync("""
            INSERT INTO a_collectionitem (collectionid, itemid)
            SELECT c.collectionid, @itemId FROM a_collection c
            WHERE  c.collectionid = ANY (@ids) AND (@devMode OR c.collectionid >= -1)
              AND  NOT EXISTS (SELECT 1 FROM a_collectionitem i WHERE i.collectionid = c.collectionid AND i.itemid = @itemId::citext)
            """, new { itemId, ids, devMode }, tx);
        // If either statement fails before this point, disposing the uncommitted transaction rolls
        // both back.
        await tx.CommitAsync();
    }

    /// <summary>The specification of the asset's make and model; null when either is unknown.</summary>
    public async Task<AssetModelSpecDto?> GetModelSpecAsync(string? assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId)) return null;
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        // Make and model are joined with an inner join, so an unknown asset, or one without a
        // matching modelspec row, gives null. Type falls back to empty text, while TecKwh and
        // DateAvailable may stay null.
        return await conn.QueryFirstOrDefaultAsync<AssetModelSpecDto>("""
            SELECT a.assetid::text AS "AssetId", m.make::text AS "Make", m.model::text AS "Model",
                   coalesce(m."type", '') AS "Type", m.teckwh AS "TecKwh", m.dateavailable::timestamp AS "DateAvailable"
            FROM   asset a
            JOIN   modelspec m ON m.make = a.make AND m.model = a.model
            WHERE  a.assetid = @assetId::citext
            """, new { assetId });
    }

    /// <summary>The item id an asset is kept under in collections: the item ref if given, else the asset id.</summary>
    private static string ItemId(string? assetId, string? itemRef)
        => (string.IsNullOrWhiteSpace(itemRef) ? assetId ?? "" : itemRef).Trim();
}
