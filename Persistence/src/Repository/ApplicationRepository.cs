/*
 * Catalogue reads and dependency writes for applications, each call on its own PostgreSQL
 * connection through Dapper. Ids match case-insensitively through citext. The distribution and
 * dependency reads first resolve the caller's id to the catalogue's spelling with CatalogueIdAsync
 * and return null when it is absent. They then use that spelling both in the query and to sort the
 * rows. The add and remove writes act on the ids exactly as given.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// One application of the catalogue: its attributes, the devices it is on, and its dependencies
/// (appdependency, parent needs child). Reads return null for an id not in the catalogue.
/// </summary>
public sealed class ApplicationRepository : IApplicationRepository
{
    private readonly PgConnectionFactory _pg;

    public ApplicationRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<ApplicationAttributesDto?> GetAttributesAsync(string applicationId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // QuerySingleOrDefault gives null for an unknown id. The left join to s_app_asis must
        // yield at most one row per application, or the read throws. The install counts count
        // distinct assets, so an application listed twice on one asset counts once.
        return await conn.QuerySingleOrDefaultAsync<ApplicationAttributesDto>(new CommandDefinition(
            """
            SELECT a.applicationid::text                       AS ApplicationId,
                   coalesce(a.name::text, '')                  AS Name,
                   coalesce(a.version::text, '')               AS Version,
                   coalesce(s.vendor::text, '')                AS Vendor,
                   coalesce(a.packageid::text, '')             AS PackageId,
                   coalesce(a.component, false)                AS Component,
                   coalesce(a.risk, 0)                         AS Risk,
                   coalesce(a.appgroupid, 0)                   AS AppGroupId,
                   coalesce(g.appgroupname::text, '')          AS AppGroupName,
                   coalesce(t.appgrouptypename::text, '')      AS AppGroupTypeName,
                   (SELECT count(DISTINCT x.assetid) FROM appastasis x WHERE x.applicationid = a.applicationid)::int AS AsIsInstalls,
                   (SELECT count(DISTINCT x.assetid) FROM appasttobe x WHERE x.applicationid = a.applicationid)::int AS ToBeInstalls
            FROM   application a
            LEFT JOIN s_app_asis s     ON s.applicationid = a.applicationid
            LEFT JOIN appgroup g       ON g.appgroupid    = a.appgroupid
            LEFT JOIN a_appgrouptype t ON t.appgrouptype  = g.appgrouptype
            WHERE  a.applicationid = @app::citext
            """,
            new { app = applicationId }, cancellationToken: ct));
    }

    /// <summary>Scope "AsIs" reads appastasis, "ToBe" (or none) appasttobe, in any case; any other scope gives null.</summary>
    public async Task<ApplicationDistributionDto?> GetDistributionAsync(string applicationId, string? scope, CancellationToken ct = default)
    {
        // A blank or missing scope defaults to ToBe, and surrounding spaces are trimmed. So " asis
        // " picks appastasis, and "Both" returns null before any connection opens.
        var s = string.IsNullOrWhiteSpace(scope) ? "ToBe" : scope.Trim();
        var table = s.Equals("AsIs", StringComparison.OrdinalIgnoreCase) ? "appastasis"
                  : s.Equals("ToBe", StringComparison.OrdinalIgnoreCase) ? "appasttobe" : null;
        if (table is null) return null;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Resolving the id first makes an unknown application return null rather than an empty
        // distribution.
        var id = await CatalogueIdAsync(conn, applicationId, ct);
        if (id is null) return null;

        // The table name is one of the two above, never the caller's text.
        var assets = (await conn.QueryAsync<string>(new CommandDefinition(
            $"SELECT DISTINCT assetid::text FROM {table} WHERE applicationid = @app::citext ORDER BY 1",
            new { app = id }, cancellationToken: ct))).AsList();

        // Devices is the number of distinct asset ids: rows A1, A1, B2 give AssetIds [A1, B2] and
        // Devices 2. Scope is rewritten in canonical case from the chosen table, not echoed from
        // the input.
        return new ApplicationDistributionDto
        {
            ApplicationId = id,
            Scope = table == "appastasis" ? "AsIs" : "ToBe",
            Devices = assets.Count,
            AssetIds = assets
        };
    }

    public async Task<ApplicationDependenciesDto?> GetDependenciesAsync(string applicationId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var id = await CatalogueIdAsync(conn, applicationId, ct);
        if (id is null) return null;

        // One query fetches the links in both directions. A link whose parent and child are both
        // this application appears once, among the children.
        var rows = (await conn.QueryAsync<ApplicationDependencyRowDto>(new CommandDefinition(
            """
            SELECT parentapplicationid::text        AS ParentApplicationId,
                   childapplicationid::text         AS ChildApplicationId,
                   coalesce(relationship::text, '') AS Relationship,
                   coalesce(author::text, '')       AS Author,
                   created                          AS Created
            FROM   appdependency
            WHERE  parentapplicationid = @app::citext OR childapplicationid = @app::citext
            ORDER  BY parentapplicationid, childapplicationid
            """,
            new { app = id }, cancellationToken: ct))).AsList();

        var dto = new ApplicationDependenciesDto { ApplicationId = id };
        foreach (var r in rows)
        {
            // The comparison ignores case to match citext. Rows where this application is the
            // parent are its children; every other row has it as the child and lists a parent.
            if (string.Equals(r.ParentApplicationId, id, StringComparison.OrdinalIgnoreCase)) dto.Children.Add(r);
            else dto.Parents.Add(r);
        }
        return dto;
    }

    /// <summary>The application becomes the parent of the other; a link already there is left as it is.</summary>
    public async Task AddDependencyAsync(string applicationId, string otherApplicationId, string relationship,
        string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // A conflict on the parent-child pair keeps the existing relationship and author. The ids
        // are stored as the caller spelled them, not resolved to the catalogue's spelling.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO appdependency (parentapplicationid, childapplicationid, relationship, author)
            VALUES (@parent, @child, @relationship, @author)
            ON CONFLICT (parentapplicationid, childapplicationid) DO NOTHING
            """,
            new { parent = applicationId, child = otherApplicationId, relationship, author = authUser },
            cancellationToken: ct));
    }

    public async Task RemoveDependencyAsync(string parentApplicationId, string childApplicationId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Deleting a link that does not exist affects no rows and raises nothing. Direction
        // matters: removing (B, A) leaves a link from A to B in place.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM appdependency WHERE parentapplicationid = @parent::citext AND childapplicationid = @child::citext",
            new { parent = parentApplicationId, child = childApplicationId }, cancellationToken: ct));
    }

    /// <summary>The application's id as the catalogue spells it, or null when it is not there.</summary>
    private static Task<string?> CatalogueIdAsync(NpgsqlConnection conn, string applicationId, CancellationToken ct)
        => conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT applicationid::text FROM application WHERE applicationid = @app::citext",
            new { app = applicationId }, cancellationToken: ct));
}
