namespace Application.Access;

/// <summary>
/// Which load targets an editor may use. Anything else needs an administrator.
/// </summary>
public static class ImportAccess
{
    /// <summary>The import tables an editor may load: the stock and warranty sheets.</summary>
    public static readonly IReadOnlySet<string> EditorUploadTables =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TMP_Stock", "TMP_Stock_Local", "TMP_Stock_Order", "TMP_Stock_Peripheral", "TMP_Warranty",
        };

    /// <summary>Whether an editor may load into the table (trimmed, ignoring case); null or blank never.</summary>
    public static bool EditorMayUse(string? sourceTable) =>
        !string.IsNullOrWhiteSpace(sourceTable) && EditorUploadTables.Contains(sourceTable.Trim());
}
