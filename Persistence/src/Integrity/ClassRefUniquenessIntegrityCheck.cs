/*
 * Finds collection classes whose ClassRef is also held by another class and reports one failure
 * per such class, leaving repair to an admin. RunAsync opens its own connection. It counts every
 * class with a non-empty ClassRef as the checked total, then lists each member of every duplicated
 * group. DeleteAsync never removes anything.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;

namespace Persistence.Integrity;

/// <summary>A ClassRef must resolve to at most one collection class — the same invariant
/// <see cref="CrefUniquenessIntegrityCheck"/> enforces for collection CREFs. Reports nothing
/// destructive: there is no safe auto-repair for a shared ClassRef, so these need manual
/// resolution.</summary>
public sealed class ClassRefUniquenessIntegrityCheck : IIntegrityCheck
{
    private readonly PgConnectionFactory _pg;
    public ClassRefUniquenessIntegrityCheck(PgConnectionFactory pg) { _pg = pg; }

    public string Id => "classref-unique";
    public string Category => "Class Reference";
    public string Name => "ClassRef uniqueness (no duplicate definitions)";
    public string Description => "A ClassRef must be used by at most one collection class. Duplicates make every reference to that ClassRef (collection links, flow charts, the admin menu) ambiguous.";

    public async Task<IntegrityResultDto> RunAsync(CancellationToken ct = default)
    {
        var res = new IntegrityResultDto { Id = Id, Category = Category, Name = Name, Description = Description };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Counts rows, not distinct ClassRefs, so ten classes sharing two values give 10. Null and
        // empty ClassRefs are left out here and in the grouping below.
        res.CheckedCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*)::int FROM a_collectionclass WHERE coalesce(classref,'') <> ''",
            cancellationToken: ct));

        // The inner query keeps only ClassRef values held by more than one class, and joining back
        // lists every holder, ordered so a group's members sit together. Example: three classes
        // with ClassRef 'X' yield three rows, each with N = 3.
        var rows = await conn.QueryAsync<(int Cid, string Name, string Ref, int N)>(new CommandDefinition("""
            SELECT cc.collectionclassid AS Cid, coalesce(cc.name,'') AS Name, cc.classref AS Ref, g.N AS N
            FROM a_collectionclass cc
            JOIN (SELECT classref, COUNT(*)::int AS N FROM a_collectionclass
                  WHERE coalesce(classref,'') <> '' GROUP BY classref HAVING COUNT(*) > 1) g
              ON g.classref = cc.classref
            ORDER BY cc.classref, cc.collectionclassid
            """, cancellationToken: ct));

        foreach (var r in rows)
        {
            res.Failures.Add(new IntegrityFailureDto
            {
                Key = $"class:{r.Cid}",
                Location = $"Class ‹{r.Name}› (#{r.Cid})",
                Value = r.Ref,
                Reason = $"ClassRef '{r.Ref}' is shared by {r.N} classes — must be unique",
                EditUrl = $"/admin/edit/A_CollectionClass/{r.Cid}",
                CanDelete = false
            });
        }

        // Passes only when no ClassRef value is held by two or more classes.
        res.Passed = res.Failures.Count == 0;
        return res;
    }

    /// <summary>
    /// Every failure here is built with CanDelete false, and any key returns false without touching
    /// the database.
    /// </summary>
    public Task<bool> DeleteAsync(string key, CancellationToken ct = default) => Task.FromResult(false);
}
