namespace Persistence.Postgres;

/// <summary>PostgreSQL identifiers in SQL text.</summary>
internal static class PgIdent
{
    /// <summary>The name double-quoted, its own quotes doubled; its case is kept.</summary>
    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
