/*
 * Reports each collection without an auth_user whose CREF is also held by another such collection,
 * one failure per collection, for manual repair. RunAsync counts those collections with a
 * non-empty CREF as the checked total, then lists every member of each duplicated group.
 * DeleteAsync always declines.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;

namespace Persistence.Integrity;

/// <summary>A CREF must resolve to at most one collection. Private collections (those with an
/// auth_user) are excluded — those distinct private collections legitimately reuse the same CREF.</summary>
public sealed class CrefUniquenessIntegrityCheck : IIntegrityCheck
{
    private readonly PgConnectionFactory _pg;
    public CrefUniquenessIntegrityCheck(PgConnectionFactory pg) { _pg = pg; }

    public string Id => "cref-unique";
    public string Category => "Collection Reference";
    public string Name => "CREF uniqueness (no duplicate definitions)";
    public string Description => "A CREF must be used by at most one collection (excluding per-user/system private collections, which legitimately share one). Duplicates make every reference to that CREF ambiguous.";

    public async Task<IntegrityResultDto> RunAsync(CancellationToken ct = default)
    {
        var res = new IntegrityResultDto { Id = Id, Category = Category, Name = Name, Description = Description };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // A collection with a non-empty auth_user is treated as private and kept out of this count
        // and out of the grouping below.
        res.CheckedCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*)::int FROM a_collection WHERE coalesce(cref,'') <> '' AND coalesce(auth_user,'') = ''",
            cancellationToken: ct));

        // The auth_user filter sits in the grouping and again on the outer rows, so private
        // collections neither raise N nor get listed. Example: two collections without an
        // auth_user and one with it, all with CREF 'X', give N = 2 and two failures, and the third
        // row is omitted.
        var rows = await conn.QueryAsync<(int Cid, string Name, string Cref, int N)>(new CommandDefinition("""
            SELECT c.collectionid AS Cid, coalesce(c.name,'') AS Name, c.cref AS Cref, g.N AS N
            FROM a_collection c
            JOIN (SELECT cref, COUNT(*)::int AS N FROM a_collection
                  WHERE coalesce(cref,'') <> '' AND coalesce(auth_user,'') = ''
                  GROUP BY cref HAVING COUNT(*) > 1) g ON g.cref = c.cref
            WHERE coalesce(c.auth_user,'') = ''
            ORDER BY c.cref, c.collectionid
            """, cancellationToken: ct));

        foreach (var r in rows)
        {
            res.Failures.Add(new IntegrityFailureDto
            {
                Key = $"collection:{r.Cid}",
                Location = $"Collection ‹{r.Name}› (#{r.Cid})",
                Value = r.Cref,
                Reason = $"CREF '{r.Cref}' is shared by {r.N} collections — must be unique",
                EditUrl = $"/admin/edit/A_Collection/{r.Cid}",
                CanDelete = false          // ambiguous — needs manual resolution
            });
        }

        // Passes only when no CREF is shared among collections without an auth_user.
        res.Passed = res.Failures.Count == 0;
        return res;
    }

    /// <summary>
    /// No key is deleted, matching the CanDelete false set on every failure above.
    /// </summary>
    public Task<bool> DeleteAsync(string key, CancellationToken ct = default) => Task.FromResult(false);
}
