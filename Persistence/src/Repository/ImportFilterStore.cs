using System.Text.Json;
using Application.Dtos;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Durable per-destination home for the import row filter, stored as ONE
/// <c>systemglobalproperties</c> row per destination table: key
/// <c>ImportFilter-&lt;sourceTable-lower&gt;</c>, value the filter JSON (see
/// <see cref="SavedImportFilterDto"/>).
/// </summary>
internal static class ImportFilterStore
{
    /// <summary>
    /// Web defaults: camelCase names, case-insensitive on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Global-property key for a destination table (case-normalized).</summary>
    public static string KeyFor(string sourceTable)
        => "ImportFilter-" + sourceTable.Trim().ToLowerInvariant();

    /// <summary>
    /// Read the saved filter for a destination table, or <c>null</c> when there is
    /// none. Fails SOFT: a missing row OR a missing/corrupt JSON degrades to
    /// "no saved filter".
    /// </summary>
    public static async Task<SavedImportFilterDto?> ReadAsync(NpgsqlConnection conn, string sourceTable, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "SELECT propertyvalue::text FROM systemglobalproperties WHERE propertyname = @p LIMIT 1", conn);
        // The key is trimmed and lower-cased, so " Orders" and "orders" share one row.
        cmd.Parameters.AddWithValue("p", KeyFor(sourceTable));
        // No row or a NULL value becomes null through the "as string" cast.
        var json = await cmd.ExecuteScalarAsync(ct) as string;
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<SavedImportFilterDto>(json, Json);
            // An empty rule list (an explicit "cleared" save) reads as NO filter.
            return saved is { Filter.Rules: { Count: > 0 } } ? saved : null;
        }
        catch (JsonException)
        {
            // Corrupt JSON is treated as no saved filter rather than an error.
            return null;
        }
    }

    /// <summary>Upsert the filter for a destination table (value overwritten).</summary>
    public static async Task SaveAsync(NpgsqlConnection conn, string sourceTable,
        ImportRowFilterDto filter, string? savedBy, CancellationToken ct)
    {
        var value = JsonSerializer.Serialize(new SavedImportFilterDto
        {
            Filter = filter,
            SavedBy = savedBy ?? "",
            SavedUtc = DateTime.UtcNow.ToString("O"),
        }, Json);
        await using var cmd = new NpgsqlCommand(UpsertSql, conn);
        cmd.Parameters.AddWithValue("p", KeyFor(sourceTable));
        cmd.Parameters.AddWithValue("v", value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Delete the saved filter (returns to unfiltered). Returns whether a row existed.</summary>
    public static async Task<bool> ClearAsync(NpgsqlConnection conn, string sourceTable, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(
            "DELETE FROM systemglobalproperties WHERE propertyname = @p", conn);
        cmd.Parameters.AddWithValue("p", KeyFor(sourceTable));
        // True when at least one row was deleted.
        return await cmd.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// The UPDATE rewrites an existing row. The INSERT adds one only when no row has that name,
    /// with fixed group 'System', type 'String' and sp 0.
    /// </summary>
    private const string UpsertSql = """
UPDATE systemglobalproperties SET propertyvalue = @v WHERE propertyname = @p;
INSERT INTO systemglobalproperties (propertyname, propertyvalue, propertygroup, propertytype, sp)
SELECT @p, @v, 'System', 'String', 0
WHERE NOT EXISTS (SELECT 1 FROM systemglobalproperties WHERE propertyname = @p);
""";
}
