using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>Collections and their classes.</summary>
public sealed class CollectionRepository : ICollectionRepository
{
    private readonly PgConnectionFactory _pg;
    private readonly IAdminMenuRepository _adminMenu;

    public CollectionRepository(PgConnectionFactory pg, IAdminMenuRepository adminMenu)
    {
        _pg = pg;
        _adminMenu = adminMenu;
    }

    /// <summary>The class's reference, read by the admin menu's class-ref lookup; null when there is none.</summary>
    public async Task<string?> GetClassRefAsync(int classId)
    {
        var context = await _adminMenu.GetContextAsync("", "", classId.ToString(System.Globalization.CultureInfo.InvariantCulture), "", "", "", "");
        return string.IsNullOrEmpty(context.ClassRef) ? null : context.ClassRef;
    }

    /// <summary>
    /// One past the highest order in the class (1 for its first collection), and the cref asked
    /// for, made unique among all collections by appending "_2", then "_3".
    /// </summary>
    public async Task<(int Order, string Cref)> GetNewCollectionDefaultsAsync(int? classId, string? cref)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var order = await conn.ExecuteScalarAsync<int>(
            "SELECT coalesce(max(\"order\"), 0) + 1 FROM a_collection WHERE collectionclassid IS NOT DISTINCT FROM @classId",
            new { classId });

        var stem = cref ?? "";
        var unique = stem;
        for (var n = 2; await conn.ExecuteScalarAsync<bool>(
                 "SELECT EXISTS (SELECT 1 FROM a_collection WHERE cref = @unique::citext)", new { unique }); n++)
        {
            unique = $"{stem}_{n}";
        }
        return (order, unique);
    }
}
