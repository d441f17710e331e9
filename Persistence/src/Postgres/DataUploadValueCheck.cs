using Application.Common.Helper;
using Application.Dtos;
using Dapper;
using Npgsql;

namespace Persistence.Postgres;

/// <summary>
/// The approved list of a destination column is what its foreign key references. A staged value
/// missing there is reported as <c>near</c> (with the closest approved value) or <c>unknown</c>, and
/// the caller's resolutions replace, blank or skip such values before the load goes on.
/// </summary>
internal static class DataUploadValueCheck
{
    /// <summary>Approved values at most this many are compared for a near match.</summary>
    private const int MaxNearCandidates = 10000;

    /// <summary>The given columns (in their order) that the destination table checks against an approved list.</summary>
    public static async Task<List<string>> GetColumnsAsync(NpgsqlConnection conn, string targetTable,
        IEnumerable<string> columns, CancellationToken ct)
    {
        var lists = await ApprovedListsAsync(conn, targetTable, ct);
        return columns.Where(lists.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Per checked column, the staged values not on its approved list.</summary>
    public static async Task<List<DataUploadValueCheckColumnDto>> BuildReportAsync(NpgsqlConnection conn,
        string targetTable, string quotedTarget, string stagingTable, List<string> columns, CancellationToken ct)
    {
        var lists = await ApprovedListsAsync(conn, targetTable, ct);
        var report = new List<DataUploadValueCheckColumnDto>();
        foreach (var column in columns)
        {
            if (!lists.TryGetValue(column, out var list)) continue;
            var col = PgIdent.Quote(column.ToLowerInvariant());
            var missing = (await conn.QueryAsync<(string Value, int Rows)>(new CommandDefinition(
                $"SELECT s.v, s.n FROM (SELECT btrim({col}) AS v, count(*)::int AS n FROM {stagingTable} " +
                $"WHERE coalesce(btrim({col}), '') <> '' GROUP BY 1) s " +
                $"WHERE NOT EXISTS (SELECT 1 FROM public.{PgIdent.Quote(list.Table)} r WHERE r.{PgIdent.Quote(list.Column)}::text = s.v) " +
                "ORDER BY s.n DESC, s.v", cancellationToken: ct))).ToList();
            if (missing.Count == 0) continue;

            var approved = (await conn.QueryAsync<string>(new CommandDefinition(
                $"SELECT DISTINCT {PgIdent.Quote(list.Column)}::text FROM public.{PgIdent.Quote(list.Table)} " +
                $"WHERE {PgIdent.Quote(list.Column)} IS NOT NULL LIMIT {MaxNearCandidates + 1}", cancellationToken: ct))).ToList();
            var canMatch = approved.Count <= MaxNearCandidates;

            var values = missing.Select(m =>
            {
                var best = canMatch
                    ? approved.Select(a => (Value: a, Score: ColumnMatcher.Score(m.Value, a))).MaxBy(x => x.Score)
                    : default;
                var near = best.Value is not null && best.Score >= ColumnMatcher.SuggestFloor;
                return new DataUploadValueCheckValueDto
                {
                    Value = m.Value,
                    Rows = m.Rows,
                    Status = near ? "near" : "unknown",
                    Suggestion = near ? best.Value : null,
                };
            }).ToList();
            report.Add(new DataUploadValueCheckColumnDto { Column = column, Values = values });
        }
        return report;
    }

    /// <summary>
    /// Applies the resolutions to the staged rows, then returns why the load cannot go on (an unknown
    /// action, or values still off their approved list), or null.
    /// </summary>
    public static async Task<string?> ApplyAsync(NpgsqlConnection conn, string targetTable, string quotedTarget,
        string stagingTable, List<string> columns, List<DataUploadValueResolutionDto>? resolutions, CancellationToken ct)
    {
        var checkedCols = new HashSet<string>(columns, StringComparer.OrdinalIgnoreCase);
        foreach (var r in resolutions ?? new List<DataUploadValueResolutionDto>())
        {
            if (r is null || !checkedCols.Contains(r.Column ?? "")) continue;
            var col = PgIdent.Quote(r.Column!.ToLowerInvariant());
            var sql = (r.Action ?? "").ToLowerInvariant() switch
            {
                "replace" => $"UPDATE {stagingTable} SET {col} = @target WHERE btrim({col}) = @value",
                "blank" => $"UPDATE {stagingTable} SET {col} = NULL WHERE btrim({col}) = @value",
                "skip" => $"DELETE FROM {stagingTable} WHERE btrim({col}) = @value",
                _ => null,
            };
            if (sql is null) return $"Unknown action '{r.Action}' for the value '{r.Value}' of {r.Column}.";
            await conn.ExecuteAsync(new CommandDefinition(sql,
                new { value = (r.Value ?? "").Trim(), target = r.Target ?? "" }, cancellationToken: ct));
        }

        var left = await BuildReportAsync(conn, targetTable, quotedTarget, stagingTable, columns, ct);
        if (left.Count == 0) return null;
        var sample = string.Join(", ", left.SelectMany(c => c.Values.Take(3).Select(v => $"{c.Column} '{v.Value}'")).Take(5));
        return $"{left.Sum(c => c.Values.Count)} value(s) are not on the approved list ({sample}). " +
               "Choose what to do with each, then load again.";
    }

    /// <summary>Destination column (lower case) → the table and column its single-column foreign key references.</summary>
    private static async Task<Dictionary<string, (string Table, string Column)>> ApprovedListsAsync(
        NpgsqlConnection conn, string targetTable, CancellationToken ct)
    {
        var rows = await conn.QueryAsync<(string Col, string RefTable, string RefCol)>(new CommandDefinition(
            @"SELECT lower(a.attname), rt.relname, ra.attname
              FROM pg_constraint c
              JOIN pg_class t ON t.oid = c.conrelid
              JOIN pg_namespace n ON n.oid = t.relnamespace AND n.nspname = 'public'
              JOIN pg_attribute a ON a.attrelid = c.conrelid AND a.attnum = c.conkey[1]
              JOIN pg_class rt ON rt.oid = c.confrelid
              JOIN pg_attribute ra ON ra.attrelid = c.confrelid AND ra.attnum = c.confkey[1]
              WHERE c.contype = 'f' AND array_length(c.conkey, 1) = 1 AND lower(t.relname) = lower(@t)",
            new { t = targetTable }, cancellationToken: ct));
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows) map.TryAdd(r.Col, (r.RefTable, r.RefCol));
        return map;
    }

    /// <summary>A catalogue name as a quoted identifier, case kept.</summary>
}
