using System.Text.Json;
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;

namespace Persistence.Integrity;

/// <summary>Ensures every stored CREF (collection reference) resolves to exactly one collection:
/// dangling (no collection uses it), ambiguous (several do) or a duplicate. Collection's CREF is a
/// string, but the value referenced may also be its numeric CollectionID.</summary>
public sealed class CrefIntegrityCheck : IIntegrityCheck
{
    private readonly PgConnectionFactory _pg;
    public CrefIntegrityCheck(PgConnectionFactory pg) { _pg = pg; }

    public string Id => "cref";
    public string Category => "Collection Reference";
    public string Name => "CREF validity & uniqueness";
    public string Description => "Every stored collection reference (CREF or CollectionID) must resolve to exactly one collection — not zero (dangling) and not many (ambiguous / duplicate CREF).";

    public async Task<IntegrityResultDto> RunAsync(CancellationToken ct = default)
    {
        var res = new IntegrityResultDto { Id = Id, Category = Category, Name = Name, Description = Description };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Lookups in this dictionary ignore case, so CREFs that differ only in case count together.
        // Unlike the uniqueness check, private collections (those with an auth_user) are counted
        // too, so a CREF shared only by private collections reports as ambiguous here.
        var crefCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cref, n) in await conn.QueryAsync<(string Cref, int N)>(new CommandDefinition(
                     "SELECT cref AS Cref, COUNT(*)::int AS N FROM a_collection WHERE coalesce(cref,'') <> '' GROUP BY cref",
                     cancellationToken: ct)))
            crefCount[cref] = crefCount.GetValueOrDefault(cref) + n;

        // Numeric references are resolved only against this set, never against CREFs.
        var ids = new HashSet<int>(await conn.QueryAsync<int>(
            new CommandDefinition("SELECT collectionid FROM a_collection", cancellationToken: ct)));

        var fails = new List<IntegrityFailureDto>();
        var checkedCount = 0;

        // ---- Events (column TargetCollectionRef) ----
        foreach (var (id, label, reference) in await conn.QueryAsync<(int Id, string Label, string Ref)>(new CommandDefinition("""
            SELECT eventid AS EventId,
                   coalesce(NULLIF(description,''), coalesce(eventtype,'')) AS Label,
                   targetcollectionref AS Ref
            FROM sys_event WHERE coalesce(targetcollectionref,'') <> ''
            """, cancellationToken: ct)))
        {
            // Only events with a non-empty target are counted as checked.
            checkedCount++;
            var reason = Evaluate(reference, crefCount, ids);
            if (reason is not null)
                fails.Add(new IntegrityFailureDto
                {
                    Key = $"event:{id}",
                    Location = $"Event ‹{label}› (#{id}) → TargetCollectionRef",
                    Value = reference,
                    Reason = reason,
                    EditUrl = $"/admin/edit/Sys_Event/{id}",
                    CanDelete = true
                });
        }

        // ---- Task / menu (Jobson) ‘Move Collection’ / ‘Copy to Collection’ buttons ----
        foreach (var (id, jref, json) in await conn.QueryAsync<(int Id, string Jref, string Json)>(new CommandDefinition("""
            SELECT jobson_objectid AS Id, coalesce(jref,'') AS Jref, coalesce("json",'') AS Json
            FROM jobson_object
            WHERE "json" LIKE '%Move Collection%'
               OR "json" LIKE '%Copy to Collection%' OR "json" LIKE '%Copy To Collection%'
            """, cancellationToken: ct)))
        {
            // The LIKE filter only pre-selects rows; the parse decides what counts. A row can
            // yield no buttons or several. The SQL LIKE is case-sensitive, so only the listed
            // spellings reach the case-insensitive parser.
            foreach (var (kind, value, button) in ParseTaskMoves(json))
            {
                // Each button is one check. Several failing buttons in one task all share the key
                // jobson:{Id}.
                checkedCount++;
                var reason = Evaluate(value, crefCount, ids);
                if (reason is not null)
                    fails.Add(new IntegrityFailureDto
                    {
                        Key = $"jobson:{id}",
                        Location = $"Task '{jref}'{(string.IsNullOrEmpty(button) ? "" : " button '" + button + "'")} → {kind} Collection",
                        Value = value,
                        Reason = reason,
                        EditUrl = $"/Jobson/JobsonObjectAddEdit.asp?ID={id}",
                        CanDelete = false          // editing a menu is destructive — fix it manually
                    });
            }
        }

        res.CheckedCount = checkedCount;
        res.Failures = fails;
        res.Passed = fails.Count == 0;
        return res;
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken ct = default)
    {
        // Only event failures can be deleted; jobson keys and anything else return false.
        if (!key.StartsWith("event:", StringComparison.Ordinal)) return false;
        // A key whose id part is not an integer is rejected without touching the database.
        if (!int.TryParse(key.AsSpan("event:".Length), out var eventId)) return false;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Remove the event only while its target still does not resolve to exactly one collection.
        var bad = await conn.ExecuteScalarAsync<int>(new CommandDefinition("""
            SELECT CASE WHEN EXISTS (
                SELECT 1 FROM sys_event e
                WHERE e.eventid = @id AND coalesce(e.targetcollectionref,'') <> ''
                  AND (SELECT COUNT(*) FROM a_collection c
                       WHERE (try_to_int(e.targetcollectionref) IS NOT NULL
                                AND c.collectionid = try_to_int(e.targetcollectionref))
                          OR (try_to_int(e.targetcollectionref) IS NULL
                                AND c.cref = e.targetcollectionref)) <> 1
            ) THEN 1 ELSE 0 END
            """, new { id = eventId }, cancellationToken: ct));

        // The target is re-resolved at delete time, so an event whose reference now matches
        // exactly one collection is kept and false is returned.
        if (bad == 0) return false;

        var n = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM sys_event WHERE eventid = @id", new { id = eventId }, cancellationToken: ct));
        // 0 when the row vanished between the check and the delete.
        return n > 0;
    }

    /// <summary>Reads a Jobson <c>json</c> value and returns each Move / Copy button as
    /// (kind, targetRefString, buttonLabel), in document order. The targetRef is the stored scalar
    /// (a CREF string or a numeric id) to be resolved exactly like an event's. Malformed JSON is skipped.</summary>
    private static IEnumerable<(string Kind, string Value, string Button)> ParseTaskMoves(string json)
    {
        JsonDocument? doc = null;
        // C# forbids yield inside a try with a catch, so the parse is isolated here. Any parse
        // error ends the sequence empty.
        try { doc = JsonDocument.Parse(json); } catch { yield break; }
        // Disposes the document once enumeration finishes or is abandoned, since this runs inside
        // the iterator.
        using (doc)
        {
            // Each top-level property is one menu item. A root array or scalar yields nothing.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) yield break;
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                var item = prop.Value;
                if (item.ValueKind != JsonValueKind.Object) continue;
                if (!item.TryGetProperty("type", out var itemType) || itemType.ValueKind != JsonValueKind.String) continue;
                if (!string.Equals(itemType.GetString(), "action", StringComparison.OrdinalIgnoreCase)) continue;
                // The label is read once per item, so every Move/Copy default in that item shares
                // it. It is "" when absent or not a string.
                var button = item.TryGetProperty("bttext", out var bt) && bt.ValueKind == JsonValueKind.String ? bt.GetString() ?? "" : "";
                if (!item.TryGetProperty("default", out var defs) || defs.ValueKind != JsonValueKind.Array) continue;

                foreach (var d in defs.EnumerateArray())
                {
                    if (d.ValueKind != JsonValueKind.Object) continue;
                    if (!d.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) continue;
                    // Matched case-insensitively; other default types are ignored.
                    var kind = (t.GetString() ?? "").ToLowerInvariant() switch
                    {
                        "move collection" => "Move",
                        "copy to collection" => "Copy",
                        _ => null
                    };
                    if (kind is null) continue;
                    // Only string values are evaluated. A JSON number such as 42 is skipped, not
                    // resolved as an id.
                    var value = d.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                    if (value.Length == 0) continue;
                    yield return (kind, value, button);
                }
            }
        }
    }

    /// <summary>null if a CollectionID / CREF resolves to exactly one collection, else the reason.</summary>
    private static string? Evaluate(string value, Dictionary<string, int> crefCount, HashSet<int> ids)
    {
        // Any value int.TryParse accepts is treated as a CollectionID and never as a CREF. A CREF
        // "123" is looked up as id 123. Surrounding whitespace and a sign are accepted, so " 42"
        // resolves as 42.
        if (int.TryParse(value, out var numeric))
            return ids.Contains(numeric) ? null : $"No collection has CollectionID {numeric}";

        // A CREF absent from the dictionary counts as 0 matches, i.e. dangling.
        var matches = crefCount.TryGetValue(value, out var n) ? n : 0;
        if (matches == 1) return null;
        return matches == 0 ? $"No collection has CREF '{value}'"
                            : $"{matches} collections share CREF '{value}' (ambiguous)";
    }
}
