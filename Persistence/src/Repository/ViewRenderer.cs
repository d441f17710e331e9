using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Application.RepositoryInterfaces;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Runs a view's SELECT list against PostgreSQL and formats each field with its a_fieldpattern row
/// before the rows are encoded.
///  - The view query is described (schema only) to discover each result column and its kind.
///  - Each column's pattern is loaded by fieldname match and style match; the style listed last wins.
///  - A pattern's text is turned into a SQL concat expression; {tokens} resolve to column values.
/// Columns without a pattern are returned as coalesced text. The _cv_total pass-through column stays
/// unformatted.
/// </summary>
public sealed class ViewRenderer(PgConnectionFactory pg) : IViewRenderer
{
    private sealed record Column(string Name, PgKind Kind);
    private sealed record FieldPattern(string StyleLower, int FieldPatternId, string Pattern, string Condition);
    private enum PgKind { Bool, Integer, Other }

    public async Task<ViewRenderedPage> RenderPageAsync(
        string viewSql, string sq2Template, string styles,
        string jsonMarker, int timeoutSeconds, CancellationToken ct = default)
    {
        // The same connection serves the describe, the pattern load and the render query.
        await using var conn = pg.Create();
        await conn.OpenAsync(ct);

        // Parse once; applied to each {pattern} / {condition} before any token substitution.
        var styleList = ParseStyles(styles);
        var markers = ParseJsonMarker(jsonMarker);

        var cols = await DescribeColumnsAsync(conn, viewSql, ct);
        // A view with no columns returns an empty page with no total, and no pattern or render
        // query is run.
        if (cols.Count == 0)
            return new ViewRenderedPage([], null);

        // Optional trailing _cv_total column carries the view total; it is passed through unformatted.
        var hasTotal = cols[^1].Name.Equals("_cv_total", StringComparison.OrdinalIgnoreCase);
        if (hasTotal)
            cols.RemoveAt(cols.Count - 1);

        var fieldPatterns = await LoadFieldPatternsAsync(conn, cols, styleList, ct);

        // Bare value expression per column (no ||): the VALUE token source.
        var valueBare = new string[cols.Count];
        for (var i = 0; i < cols.Count; i++)
        {
            valueBare[i] = ValueExpr(cols[i]);
        }

        // Per column: pattern-formatted output when a pattern exists, else coalesced text.
        var fmt = new List<string>(cols.Count);
        for (var i = 0; i < cols.Count; i++)
        {
            var expression = BuildColumnExpression(i, cols, valueBare, fieldPatterns[i], markers);
            // Output columns are aliased by position as c0..cN. The fallback concat in
            // ExecuteAndEncodeAsync refers to these aliases.
            fmt.Add($"{expression} as \"c{i}\"");
        }
        if (hasTotal) fmt.Add("yy.\"_cv_total\" as \"_cv_total\"");

        var selectField = string.Join(", ", fmt);
        return await ExecuteAndEncodeAsync(
            conn,
            sq2Template,
            selectField,
            cols.Count,
            hasTotal,
            timeoutSeconds,
            ct);
    }

    private static async Task<List<Column>> DescribeColumnsAsync(
        NpgsqlConnection conn,
        string viewSql,
        CancellationToken ct)
    {
        var cols = new List<Column>();
        // SchemaOnly returns column names and types without reading any rows. The 15-second
        // timeout is fixed, independent of timeoutSeconds.
        await using var cmd = new NpgsqlCommand(viewSql, conn) { CommandTimeout = 15 };
        await using var r = await cmd.ExecuteReaderAsync(
            System.Data.CommandBehavior.SchemaOnly, ct);
        for (var i = 0; i < r.FieldCount; i++)
            cols.Add(new Column(r.GetName(i), Classify(r.GetFieldType(i))));
        return cols;
    }

    // Classifies the returned .NET column type; the kind drives how ValueExpr renders the value.
    private static PgKind Classify(Type t)
    {
        if (t == typeof(bool)) return PgKind.Bool;
        if (t == typeof(short) || t == typeof(int) || t == typeof(long)) return PgKind.Integer;
        return PgKind.Other;
    }

    /// <summary>
    /// A NULL bool falls to ELSE and renders as 'False'. Other NULLs stay NULL after the text cast.
    /// </summary>
    private static string ValueExpr(Column c) =>
        // Bool columns: format as True / False to match C# bool.ToString().
        // All other columns: cast to text.
        c.Kind == PgKind.Bool
            ? $"CASE WHEN yy.\"{c.Name}\" THEN 'True' ELSE 'False' END"
            : $"yy.\"{c.Name}\"::text";

    // ---- {pattern} ------------------------------------------------------------------------------

    // Styles in ascending precedence (later entries override earlier) + per-fieldname pattern rows.
    private static async Task<FieldPattern?[]> LoadFieldPatternsAsync(
        NpgsqlConnection conn, List<Column> cols, List<string> styleList, CancellationToken ct)
    {
        // Names are lowercased to match the lower(fieldname) comparison in the query. Distinct
        // removes columns that differ only by case.
        var names = cols.Select(c => c.Name.ToLowerInvariant()).Distinct().ToArray();
        var styles = styleList.ToArray();

        var byName = new Dictionary<string, List<FieldPattern>>(StringComparer.Ordinal);
        await using (var cmd = new NpgsqlCommand(@"
            SELECT lower(fieldname::text)              AS fieldname,
                   lower(coalesce(style,'STD')::text)  AS style,
                   fieldpatternid,
                   coalesce(fieldpattern::text,'')     AS fieldpattern,
                   coalesce(fieldcondition::text,'')   AS fieldcondition
            FROM   a_fieldpattern
            WHERE  lower(fieldname::text)             = ANY(@names)
              AND  lower(coalesce(style,'STD')::text) = ANY(@styles)", conn)
        { CommandTimeout = 15 })
        {
            cmd.Parameters.AddWithValue("@names", names);
            cmd.Parameters.AddWithValue("@styles", styles);

            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var fieldname = r.GetString(0);
                var fp = new FieldPattern(r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4));
                if (!byName.TryGetValue(fieldname, out var list))
                    byName[fieldname] = list = [];
                list.Add(fp);
            }
        }

        // Best match per column: the style that comes last in styleList wins; among rows of the same
        // style the higher fieldpatternid wins.
        var result = new FieldPattern?[cols.Count];
        for (var i = 0; i < cols.Count; i++)
        {
            if (!byName.TryGetValue(cols[i].Name.ToLowerInvariant(), out var fps) || fps.Count == 0) continue;

            FieldPattern? best = null;
            var bestRank = -1;
            foreach (var fp in fps)
            {
                // LastIndexOf ranks a style by its last position, so a style listed twice takes
                // its later precedence. With styles std,print, a print row with id 3 beats a std
                // row with id 9.
                var rank = styleList.LastIndexOf(fp.StyleLower);
                if (rank < 0) continue;
                // A row only replaces the current best on an equal rank when its fieldpatternid is
                // higher.
                if (rank > bestRank ||
                    (rank == bestRank && best != null && fp.FieldPatternId > best.FieldPatternId))
                {
                    best = fp;
                    bestRank = rank;
                }
            }
            result[i] = best;
        }
        return result;
    }

    // No pattern -> the plain coalesced text value.
    private static string BuildColumnExpression(
        int index, List<Column> cols, string[] valueBare,
        FieldPattern? fp, List<KeyValuePair<string, string>> markers)
    {
        var c = cols[index];
        if (fp == null || string.IsNullOrEmpty(fp.Pattern))
            return $"coalesce(yy.\"{c.Name}\"::text,'')";

        // Markers are applied before BuildConcat, so braces inside a marker value are parsed as
        // tokens there. Plain text from a value is quote-escaped as a literal.
        var pattern = ApplyMarkers(fp.Pattern, markers);
        // Condition markers are resolved before column tokens. Keys with no marker are left for
        // BuildConditionExpression to resolve.
        var condition = ApplyConditionMarkers(fp.Condition, markers);

        // {condition}: its substituted expression is offered to the pattern as the {RESULT} token.
        var guard = string.IsNullOrEmpty(condition)
            ? null
            : "(" + BuildConditionExpression(condition, index, cols, valueBare) + ")";

        // A NULL column value makes the whole || chain NULL, and that cell is then written as an
        // empty string.
        return BuildConcat(pattern, index, cols, valueBare, guard);
    }

    // Splits a FIELDPATTERN into a text concat. Text literals are single-quote escaped; each {token}
    // becomes whatever string expression ResolveToken returns for it.
    private static string BuildConcat(
        string pattern, int selfIndex, List<Column> cols, string[] valueBare, string? resultExpr)
    {
        var parts = new List<string>();
        var lit = new StringBuilder();
        // Literal text is quoted for SQL by doubling its single quotes.
        void FlushLit() { if (lit.Length > 0) { parts.Add("'" + lit.ToString().Replace("'", "''") + "'"); lit.Clear(); } }

        for (var i = 0; i < pattern.Length; )
        {
            if (pattern[i] == '{')
            {
                var close = pattern.IndexOf('}', i + 1);
                // IndexOf from i + 1 returns -1 or a position past i, so this only rejects a '{'
                // with no closing brace. That '{' is kept as literal text.
                if (close > i)
                {
                    var token = pattern.Substring(i + 1, close - i - 1);
                    var resolved = ResolveToken(token, selfIndex, cols, valueBare, resultExpr);
                    if (resolved != null) { FlushLit(); parts.Add(resolved); i = close + 1; continue; }
                    // Braces are kept, so "{a{b}" stays as the text "{a{b}".
                    lit.Append(pattern, i, close - i + 1);      // unresolved token: literal text
                    i = close + 1;
                    continue;
                }
            }
            lit.Append(pattern[i]);
            i++;
        }
        FlushLit();

        // The result is never an empty expression. A pattern that yields no parts renders as ''.
        return parts.Count > 0 ? string.Join(" || ", parts) : "''";
    }

    // Substitutes {tokens} in a condition. Segments split on single quotes alternate between text
    // outside and inside a quoted literal; inside a literal a resolved value is spliced in by closing
    // and reopening the literal with ||. {RESULT} is not offered here.
    private static string BuildConditionExpression(
        string condition, int selfIndex, List<Column> cols, string[] valueBare)
    {
        // Splitting on single quotes makes even segments outside a literal and odd ones inside. A
        // doubled quote yields an empty segment and flips parity twice, so 'it''s' keeps "s"
        // inside a literal.
        var segments = condition.Split('\'');
        for (var i = 0; i < segments.Length; i++)
        {
            var outside = i % 2 == 0;
            segments[i] = SubstituteInSegment(segments[i], outside, selfIndex, cols, valueBare);
        }
        return string.Join("'", segments);
    }

    private static string SubstituteInSegment(
        string seg, bool outside, int selfIndex, List<Column> cols, string[] valueBare)
    {
        if (seg.IndexOf('{') < 0) return seg;

        var sb = new StringBuilder();
        var i = 0;
        while (i < seg.Length)
        {
            if (seg[i] == '{')
            {
                var close = seg.IndexOf('}', i + 1);
                if (close > i)
                {
                    var token = seg.Substring(i + 1, close - i - 1);
                    var resolved = ResolveToken(token, selfIndex, cols, valueBare, null);
                    if (resolved != null)
                    {
                        // Inside a literal the value is spliced by closing and reopening it. With
                        // a column named "a", 'A{VALUE}B' becomes 'A' || yy."a"::text || 'B'.
                        sb.Append(outside ? resolved : "' || " + resolved + " || '");
                        i = close + 1;
                        continue;
                    }
                    sb.Append(seg, i, close - i + 1);
                    i = close + 1;
                    continue;
                }
            }
            sb.Append(seg[i]);
            i++;
        }
        return sb.ToString();
    }

    // Shared token -> SQL-expression resolution for both BuildConcat and BuildConditionExpression.
    // Returns null for an unrecognized token so callers can keep it as literal text.
    private static string? ResolveToken(
        string token, int selfIndex, List<Column> cols, string[] valueBare, string? resultExpr)
    {
        // Tokens are trimmed, and names match without regard to case. The checks run in order, so
        // VALUE and the column's own name win over a numeric index.
        var t = token.Trim();

        // {VALUE}/{LISTVALUE}/{SQLVALUE}/{ENCODEDVALUE} or this column's own fieldname -> its own value.
        if (t.Equals("VALUE", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("LISTVALUE", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("SQLVALUE", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("ENCODEDVALUE", StringComparison.OrdinalIgnoreCase) ||
            t.Equals(cols[selfIndex].Name, StringComparison.OrdinalIgnoreCase))
            return valueBare[selfIndex];

        // {RESULT} -> the supplied expression; honored only when resultExpr != null.
        if (resultExpr != null && t.Equals("RESULT", StringComparison.OrdinalIgnoreCase))
            return resultExpr;

        // {n} / {n}Q -> value of column n (a trailing Q is stripped).
        var numeric = t.EndsWith("Q", StringComparison.OrdinalIgnoreCase) ? t[..^1] : t;
        if (int.TryParse(numeric, out var n) && n >= 0 && n < cols.Count)
            return valueBare[n];

        return null;
    }

    // ---- Execute the rendering query ------------------------------------------------------------

    // Runs the inner query between the template's JResult anchors and encodes each row as JSON;
    // without anchors the whole template runs and builds the JSON array itself.
    private async Task<ViewRenderedPage> ExecuteAndEncodeAsync(
        NpgsqlConnection conn,
        string sq2Template,
        string selectField,
        int colCount,
        bool hasTotal,
        int timeoutSeconds,
        CancellationToken ct)
    {
        var resultSql = ReplaceCI(sq2Template, "{SELECTFIELD}", selectField);

        const string marker = "As JResult from (";
        var markerPos = resultSql.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        // The inner query runs from the first "As JResult from (" to the last ") as val", so
        // nested parentheses inside it are kept.
        var end = resultSql.LastIndexOf(") as val", StringComparison.OrdinalIgnoreCase);

        var rows = new List<string>();
        int? viewTotal = null;

        if (markerPos >= 0 && end > markerPos)
        {
            var start = markerPos + marker.Length;
            var extractSql = resultSql.Substring(start, end - start);

            await using var cmd = new NpgsqlCommand(extractSql, conn) { CommandTimeout = timeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                rows.Add(EncodeRow(r, colCount));
                // The total sits at ordinal colCount because it is selected after every c{i}. Only
                // the first row with a non-NULL total is used.
                if (hasTotal && !viewTotal.HasValue && !r.IsDBNull(colCount))
                    viewTotal = Convert.ToInt32(r.GetValue(colCount));
            }
        }
        else
        {
            // No anchors: the template's {JSONARRAY} receives the per-column JSON concat.
            var concat = string.Join(" || ',' || ", Enumerable.Range(0, colCount)
                .Select(k => $"coalesce(to_json(\"c{k}\")::text, '\"\"')"));
            // The template's {JSONARRAY} has to sit inside a quoted literal, because the
            // replacement closes and reopens that literal around the per-column to_json concat.
            var fallback = ReplaceCI(resultSql, "{JSONARRAY}", "' || " + concat + " || '");
            await using var cmd = new NpgsqlCommand(fallback, conn) { CommandTimeout = timeoutSeconds };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                rows.Add(r[0]?.ToString() ?? "");
        }

        return new ViewRenderedPage(rows, viewTotal);
    }

    // Relaxed escaping leaves non-ASCII and HTML-sensitive characters unescaped; every cell is
    // written as a JSON string.
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static string EncodeRow(NpgsqlDataReader r, int cellCount)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        for (var k = 0; k < cellCount; k++)
        {
            if (k > 0) sb.Append(',');
            // Every cell, NULL included, is written as a JSON string, and NULL becomes "".
            var text = r.IsDBNull(k) ? "" : r.GetValue(k)?.ToString() ?? "";
            sb.Append(JsonSerializer.Serialize(text, JsonOpts));
        }
        sb.Append(']');
        return sb.ToString();
    }

    // ---- Helpers --------------------------------------------------------------------------------

    private static List<string> ParseStyles(string styles)
    {
        var list = new List<string>();
        foreach (var tok in (styles ?? "STD").Split(','))
        {
            // Surrounding quotes are stripped, so 'STD','Print' gives ["std","print"]. An empty or
            // null list falls back to std.
            var t = tok.Trim().Trim('\'').Trim();
            if (t.Length > 0) list.Add(t.ToLowerInvariant());
        }
        if (list.Count == 0) list.Add("std");
        return list;
    }

    // Markers arrive as a JSON array of {key,value} objects and are applied in that order.
    private static List<KeyValuePair<string, string>> ParseJsonMarker(string jsonMarker)
    {
        var markers = new List<KeyValuePair<string, string>>();
        if (string.IsNullOrWhiteSpace(jsonMarker)) return markers;

        try
        {
            using var doc = JsonDocument.Parse(jsonMarker);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return markers;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // A key or value that is not a JSON string makes GetString throw, which stops
                // reading at that element.
                if (!el.TryGetProperty("key", out var k)) continue;
                var key = k.GetString() ?? "";
                if (key.Length == 0) continue;
                var value = el.TryGetProperty("value", out var v) ? (v.GetString() ?? "") : "";
                markers.Add(new KeyValuePair<string, string>(key, value));
            }
        }
        catch { /* malformed marker JSON: render with the markers read so far */ }

        return markers;
    }

    private static string ApplyMarkers(string text, List<KeyValuePair<string, string>> markers)
    {
        if (string.IsNullOrEmpty(text) || markers.Count == 0) return text;
        foreach (var m in markers)
            text = ReplaceCI(text, "{" + m.Key + "}", m.Value);
        return text;
    }

    // Marker values enter a condition as SQL text: inside a quoted literal they are quote-escaped,
    // outside one they become a quoted literal of their own.
    private static string ApplyConditionMarkers(string condition, List<KeyValuePair<string, string>> markers)
    {
        if (string.IsNullOrEmpty(condition) || markers.Count == 0) return condition;
        var segments = condition.Split('\'');
        for (var i = 0; i < segments.Length; i++)
        {
            var seg = segments[i];
            if (seg.IndexOf('{') < 0) continue;
            var outside = i % 2 == 0;
            var sb = new StringBuilder();
            var p = 0;
            while (p < seg.Length)
            {
                if (seg[p] == '{')
                {
                    var close = seg.IndexOf('}', p + 1);
                    if (close > p)
                    {
                        var key = seg.Substring(p + 1, close - p - 1);
                        // With duplicate keys, only the first matching marker is used.
                        var m = markers.FindIndex(x => x.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                        if (m >= 0)
                        {
                            var escaped = markers[m].Value.Replace("'", "''");
                            sb.Append(outside ? "'" + escaped + "'" : escaped);
                            p = close + 1;
                            continue;
                        }
                    }
                }
                sb.Append(seg[p]);
                p++;
            }
            segments[i] = sb.ToString();
        }
        return string.Join("'", segments);
    }

    private static string ReplaceCI(string s, string oldValue, string newValue)
    {
        // An empty search string would match at every position and never advance, so it returns
        // the input unchanged.
        if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldValue)) return s;
        var sb = new StringBuilder();
        var pos = 0;
        while (true)
        {
            var idx = s.IndexOf(oldValue, pos, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) { sb.Append(s, pos, s.Length - pos); break; }
            sb.Append(s, pos, idx - pos);
            sb.Append(newValue);
            // The search resumes after the inserted text, so replacement values are never
            // rescanned.
            pos = idx + oldValue.Length;
        }
        return sb.ToString();
    }
}
