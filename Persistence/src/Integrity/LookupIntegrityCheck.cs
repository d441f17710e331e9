/*
 * Finds lookups whose table is absent from the public schema, or whose named column is absent from
 * an existing table, and lets an admin remove them one by one or per table. The count, the listing
 * and the bulk delete all apply the same exclusion fragment, so they see the same set of rows.
 * RunAsync returns a capped list of failures, and DeleteAsync accepts the row or table keys built
 * there.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Dapper;

namespace Persistence.Integrity;

/// <summary>Ensures every lookup references a table/column that actually exists, checking the live
/// schema directly. The logical 'tickbox' lookup type and a label with only a value check (e.g. Stock)
/// cite no column, so they are excluded rather than reported.</summary>
public sealed class LookupIntegrityCheck : IIntegrityCheck
{
    /// <summary>
    /// Caps only the returned list; Passed and CheckedCount still cover every row.
    /// </summary>
    private const int MaxFailures = 1000;
    /// <summary>
    /// SQL predicate over alias l. It is false only when the lookup's table matches an
    /// a_tablepermit row with a non-empty valuecheck and no public table of that name exists. The
    /// permit match is exact, while the schema match lowercases both names.
    /// </summary>
    private const string NotValueCheckLabel = """
        NOT EXISTS (SELECT 1 FROM a_tablepermit p
                    WHERE p."table" = l."table" AND coalesce(p.valuecheck, '') <> ''
                      AND NOT EXISTS (SELECT 1 FROM information_schema.tables t
                                      WHERE t.table_schema='public' AND lower(t.table_name)=lower(l."table"::text)))
        """;
    private readonly PgConnectionFactory _pg;
    public LookupIntegrityCheck(PgConnectionFactory pg) { _pg = pg; }

    public string Id => "orphan-lookups";
    public string Category => "Orphans";
    public string Name => "Orphaned lookups (A_LookUp)";
    public string Description => "Every lookup must reference a real [Table] and a real [Column] of that table (the logical 'tickbox' lookup type and a label with only a value check, such as Stock, are excluded).";

    public async Task<IntegrityResultDto> RunAsync(CancellationToken ct = default)
    {
        var res = new IntegrityResultDto { Id = Id, Category = Category, Name = Name, Description = Description };
        var fails = new List<IntegrityFailureDto>();
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Counts every in-scope lookup, whether it passes or fails.
        res.CheckedCount = await conn.ExecuteScalarAsync<int>(new CommandDefinition($"""
            SELECT COUNT(*)::int FROM a_lookup l WHERE coalesce(l."table",'') <> '' AND l."table" <> 'tickbox' AND {NotValueCheckLabel}
            """, cancellationToken: ct));

        // Kind is 'table' when the table is absent, else 'column'. A lookup with an empty column
        // on an existing table is not reported. TblCount counts the rows left after WHERE per
        // exact table name. For a missing table every in-scope row qualifies, so the count matches
        // what the bulk delete removes. Missing tables sort first, so the cap keeps them.
        const string sql = $"""
            SELECT l.lookupid                          AS Id,
                   l."table"                           AS Tbl,
                   coalesce(l."column",'')             AS Col,
                   coalesce(l."lookup",'')             AS Lookup,
                   CASE WHEN NOT EXISTS (SELECT 1 FROM information_schema.tables t
                                         WHERE t.table_schema='public' AND lower(t.table_name)=lower(l."table"::text))
                        THEN 'table' ELSE 'column' END AS Kind,
                   (COUNT(*) OVER (PARTITION BY l."table"))::int AS TblCount
            FROM a_lookup l
            WHERE coalesce(l."table",'') <> '' AND l."table" <> 'tickbox'
              AND {NotValueCheckLabel}
              AND (NOT EXISTS (SELECT 1 FROM information_schema.tables t
                               WHERE t.table_schema='public' AND lower(t.table_name)=lower(l."table"::text))
                   OR (coalesce(l."column",'') <> ''
                       AND NOT EXISTS (SELECT 1 FROM information_schema.columns col
                                       WHERE col.table_schema='public' AND lower(col.table_name)=lower(l."table"::text)
                                         AND lower(col.column_name)=lower(l."column"::text))))
            ORDER BY CASE WHEN NOT EXISTS (SELECT 1 FROM information_schema.tables t
                                           WHERE t.table_schema='public' AND lower(t.table_name)=lower(l."table"::text))
                          THEN 0 ELSE 1 END, l."table", l.lookupid
            """;
        foreach (var (id, tbl, col, lookup, kind, tblCount) in await conn.QueryAsync<(int Id, string Tbl, string Col, string Lookup, string Kind, int TblCount)>(new CommandDefinition(sql, cancellationToken: ct)))
        {
            // Only missing-table failures carry a bulk key of the form lookup-table: plus the
            // table name.
            var badTable = kind == "table";
            fails.Add(new IntegrityFailureDto
            {
                Key = $"lookup:{id}",
                Location = $"A_LookUp #{id} ({tbl}.{col}){(string.IsNullOrEmpty(lookup) ? "" : " = '" + lookup + "'")}",
                Value = badTable ? tbl : col,
                Reason = badTable ? $"Table '{tbl}' does not exist" : $"Column '{col}' not found on table '{tbl}'",
                EditUrl = null,
                CanDelete = true,
                BulkDeleteKey = badTable ? "lookup-table:" + tbl : null,
                BulkDeleteLabel = badTable ? $"Remove all {tblCount}" : null,
                BulkDeleteTooltip = badTable ? $"Remove all {tblCount} lookup(s) for table '{tbl}'" : null
            });
        }

        res.Passed = fails.Count == 0;
        // Truncation comes after Passed is set. Example: 1500 bad rows give Passed false and the
        // first 1000 failures.
        res.Failures = fails.Count > MaxFailures ? fails.GetRange(0, MaxFailures) : fails;
        return res;
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Bulk: remove every A_LookUp for a single bad table — but only where the table does NOT exist,
        // and never a label with only a value check.
        if (key.StartsWith("lookup-table:", StringComparison.Ordinal))
        {
            var tbl = key["lookup-table:".Length..];
            // An empty name after the prefix is rejected before any delete runs.
            if (tbl.Length == 0) return false;
            // Re-applies the exclusion and requires the table still to be absent, so a table
            // created after the scan keeps its lookups.
            var n = await conn.ExecuteAsync(new CommandDefinition($"""
                DELETE FROM a_lookup AS l WHERE l."table" = @table
                  AND {NotValueCheckLabel}
                  AND NOT EXISTS (SELECT 1 FROM information_schema.tables t
                                  WHERE t.table_schema='public' AND lower(t.table_name)=lower(@table))
                """, new { table = tbl }, cancellationToken: ct));
            return n > 0;
        }
        // A row key deletes by id alone, without re-checking table or column. A non-numeric suffix
        // falls through to false.
        if (key.StartsWith("lookup:", StringComparison.Ordinal) && int.TryParse(key.AsSpan("lookup:".Length), out var id))
        {
            var n = await conn.ExecuteAsync(new CommandDefinition(
                "DELETE FROM a_lookup WHERE lookupid = @id", new { id }, cancellationToken: ct));
            return n > 0;
        }
        return false;
    }
}
