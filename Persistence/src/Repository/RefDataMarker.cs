using Application.Release;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Records when a reference table was last loaded, as the global property
/// <c>RefDataLoaded:{table}</c> holding a UTC stamp in the form ReferenceDataRules.ParseStamp reads.
/// </summary>
public static class RefDataMarker
{
    /// <summary>The global property name that holds the table's load stamp.</summary>
    public static string PropertyName(string table) => "RefDataLoaded:" + table;

    /// <summary>Runs inside the caller's transaction, so the stamp commits only with the data.</summary>
    public static async Task StampAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT setglobalproperty($1, $2, 'String', 'RefData')", conn, tx);
        cmd.Parameters.AddWithValue(PropertyName(table));
        cmd.Parameters.AddWithValue(ReferenceDataRules.FormatStamp(DateTime.UtcNow));
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
