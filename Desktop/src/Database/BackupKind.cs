/*
 * String constants naming the full, partial, product and columns backup kinds.
 */
namespace GALLANIX.Desktop.Database;

public static class BackupKind
{
    public const string Full = "full";
    public const string Partial = "partial";
    public const string Product = "product";
    public const string Columns = "columns";
}
