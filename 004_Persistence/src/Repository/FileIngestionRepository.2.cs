using System.Text;
using System.Text.Json;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

public sealed partial class FileIngestionRepository : IFileIngestionRepository
{
    /// <summary>
    /// Record an upload error row {errormsg, errordate, event} into the legacy
    /// upl_errorlog table. A no-op when that table does not exist. The event
    /// text is capped at 250 characters.
    /// </summary>
    public async Task LogUploadErrorAsync(string @event, string message, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The name is compared lower-cased within the public schema, so the mixed-case spelling
        // still matches upl_errorlog.
        if (!await ObjectExistsAsync(conn, "Upl_ErrorLog", ct))
            return;
        // A null message is stored as an empty string, and the event is cut to its first 250
        // characters.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO upl_errorlog (errormsg, errordate, event) VALUES (@msg, now(), @ev)",
            new
            {
                msg = message ?? "",
                ev = (@event ?? "").Length <= 250 ? @event ?? "" : @event![..250]
            }, cancellationToken: ct));
    }

    /// <summary>
    /// Posts a sticky alert to the user through the "alert-post" database
    /// function. A no-op when no user is given or the function isn't deployed.
    /// </summary>
    public async Task PostAlertAsync(string userId, string title, string message, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(userId))
            return;
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // to_regproc yields NULL instead of raising an error when the function is missing. The
        // inner double quotes are needed because the name contains a hyphen.
        var hasPost = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition("SELECT to_regproc('\"alert-post\"') IS NOT NULL", cancellationToken: ct));
        if (!hasPost)
            return;
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT \"alert-post\"(@UserID, @Title, @Message, @URL, @Sticky)",
            new { UserID = userId, Title = title, Message = message, URL = "/admin/files", Sticky = true },
            cancellationToken: ct));
    }

    /// <summary>
    /// Whether a table of that name exists in the public schema (case-insensitive);
    /// any schema prefix on <paramref name="name"/> is ignored.
    /// </summary>
    private static async Task<bool> ObjectExistsAsync(NpgsqlConnection conn, string name, CancellationToken ct)
    {
        var bare = name;
        var dot = bare.LastIndexOf('.');
        // Any schema prefix is dropped, and the lookup is always against public.
        if (dot >= 0)
            bare = bare[(dot + 1)..];
        var hit = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT 1 FROM information_schema.tables
              WHERE table_schema='public' AND lower(table_name)=lower(@n)",
            new { n = bare }, cancellationToken: ct));
        // No matching row gives a null scalar, which reads as false.
        return hit.HasValue;
    }

    /// <summary>Whether the public-schema table has that column (case-insensitive).</summary>
    private static async Task<bool> ColExistsAsync(NpgsqlConnection conn, string table, string col, CancellationToken ct)
    {
        var hit = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT 1 FROM information_schema.columns
              WHERE table_schema='public' AND lower(table_name)=lower(@t) AND lower(column_name)=lower(@c)",
            new { t = table, c = col }, cancellationToken: ct));
        return hit.HasValue;
    }

    /// <summary>Reads a global property; trimmed, empty when unset.</summary>
    private static async Task<string> ResolveGlobalAsync(NpgsqlConnection conn, string property, CancellationToken ct)
    {
        var value = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT fnglobalproperty(@p)", new { p = property }, cancellationToken: ct));
        // A null result from the function becomes an empty string.
        return value?.Trim() ?? "";
    }

    /// <summary>
    /// File Store grid: one row per backed-up file, with its target table and
    /// whether that table still exists.
    /// </summary>
    private sealed class FileStoreListRow
    {
        public int      Id            { get; set; }
        public string?  FileName      { get; set; }
        public string?  TableName     { get; set; }
        public DateTime ExecutionTime { get; set; }
        public bool     Status        { get; set; }
        public bool     TableExists   { get; set; }
        public bool     MappingActive { get; set; }
        public int?     MapEventId    { get; set; }
        public int?     MapClassId    { get; set; }
    }

    private sealed record UploadVocabulary(
        string TargetLabel,
        List<string> OrderedCols,
        Dictionary<string, string> ColTypes,
        Dictionary<string, string> AliasMap,
        Dictionary<string, string> FieldAlias,
        IReadOnlySet<string> IgnoreHeaders,
        IReadOnlySet<string> NotOffered,
        IReadOnlyDictionary<string, string> DisplayNames);

    private static readonly HashSet<string> DateColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "heartbeat", "warrantydate", "lastupdated", "expirydate", "scanneddate", "deliverydate", "goodsreceived"
    };

    /// <summary>
    /// The archive locations from the globals: UploadCompletePath itself and
    /// the <c>uploaded</c> folder under UploadQueue, each only when set.
    /// </summary>
    private static async Task<List<string>> GetArchiveDirsAsync(NpgsqlConnection conn, CancellationToken ct)
    {
        var dirs = new List<string>();
        var uploadComplete = await ResolveGlobalAsync(conn, "UploadCompletePath", ct);
        if (!string.IsNullOrWhiteSpace(uploadComplete))
            dirs.Add(uploadComplete);
        var uploadQueue = await ResolveGlobalAsync(conn, "UploadQueue", ct);
        if (!string.IsNullOrWhiteSpace(uploadQueue))
            dirs.Add(Path.Combine(uploadQueue, "uploaded"));
        return dirs;
    }

    /// <summary>Lower-cased, double-quoted PostgreSQL identifier.</summary>
    private static string QuoteIdent(string raw) =>
        "\"" + (raw ?? "").ToLowerInvariant().Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Trims headers, names blank ones ColumnN, and suffixes case-insensitive
    /// repeats ("Name", "Name_2", "Name_3") so every column name is distinct.
    /// </summary>
    private static List<string> NormaliseHeaders(List<string> headers)
    {
        var normalised = new List<string>(headers.Count);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var trimmed = (headers[i] ?? "").Trim();
            // Blank headers are numbered by their 1-based position, so a blank third header
            // becomes Column3.
            var candidate = trimmed.Length > 0 ? trimmed : $"Column{(i + 1)}";
            var final = candidate;
            var n = 2;
            // This loops because a suffixed name can already be taken: ["A_2", "A", "A"] becomes
            // "A_2", "A", "A_3".
            while (!used.Add(final))
                final = $"{candidate}_{n++}";
            normalised.Add(final);
        }
        return normalised;
    }

    /// <summary>
    /// Reads an uploaded file as a header row plus data rows: .xlsx through the
    /// spreadsheet reader, anything else as CSV. <paramref name="maxDataRows"/>
    /// caps only how many rows are kept in memory; the returned total still
    /// counts every data row in the file.
    /// </summary>
    private static async Task<(List<string> headers, List<List<string>> rows, int totalDataRows, string encodingNote)>
        ReadTableAsync(Stream stream, string fileName, CancellationToken ct,
            int? maxDataRows = null, Action<int>? onRowRead = null)
    {
        switch (await SpreadsheetTableReader.SniffAsync(stream, fileName, ct))
        {
            case SpreadsheetTableReader.Kind.Xlsx:
                return await SpreadsheetTableReader.ReadAsync(stream, ct, onRowRead);
            case SpreadsheetTableReader.Kind.Unreadable:
                // Legacy .xls or a protected workbook: tell the user what to do instead.
                throw new InvalidDataException(
                    "This looks like an older Excel file (.xls) or a password-protected workbook, which CV cannot read. "
                    + "Open it in Excel, save it as an Excel Workbook (.xlsx) or as CSV with no password, and load that.");
        }
        var (headers, rows, totalDataRows, encoding) = await ReadCsvAsync(stream, ct, maxDataRows, onRowRead);
        // Only the CSV path builds an encoding note here. The spreadsheet reader supplies its own
        // fourth value.
        return (headers, rows, totalDataRows, TextEncodingDetector.DescribeSuffix(encoding));
    }

    /// <summary>
    /// Streaming CSV reader. Uncapped, it parses every non-blank line; capped,
    /// it reads fixed-size chunks, parses and keeps only the first
    /// <paramref name="maxDataRows"/> rows and merely counts the rest.
    /// </summary>
    private static async Task<(List<string> headers, List<List<string>> rows, int totalDataRows, string encodingNote)>
        ReadCsvAsync(Stream stream, CancellationToken ct, int? maxDataRows = null, Action<int>? onRowRead = null)
    {
        var rows = new List<List<string>>();
        var (reader, encodingNote) = await TextEncodingDetector.OpenTextAsync(stream, ct);
        using var sr = reader;
        var firstLine = await sr.ReadLineAsync(ct);
        // An empty file yields no headers, no rows and a total of zero.
        if (firstLine == null)
            return (new List<string>(), rows, 0, encodingNote);
        var headers = ParseLine(firstLine);

        if (maxDataRows == null)
        {
            // Uncapped: stream straight through.
            var totalAll = 0;
            string? line;
            while ((line = await sr.ReadLineAsync(ct)) != null)
            {
                // Blank lines are neither counted nor parsed, the same as in the capped path.
                if (string.IsNullOrWhiteSpace(line)) continue;
                totalAll++;
                rows.Add(ParseLine(line));
                if (onRowRead != null && totalAll % ProgressReportInterval == 0)
                    onRowRead(totalAll);
            }
            // A final report gives the exact total, since the periodic one fires only on multiples
            // of ProgressReportInterval.
            onRowRead?.Invoke(totalAll);
            return (headers, rows, totalAll, encodingNote);
        }

        var cap = maxDataRows.Value;
        var totalDataRows = 0;
        var buf = new char[256 * 1024];
        var curLine = new StringBuilder();
        var sawNonWhitespace = false;
        var collectingText = true;
        int readCount;

        // Closes the current record: a kept row is parsed, a row past the cap is
        // only counted when non-blank; then the next record starts.
        void FinalizeCurLine()
        {
            if (collectingText)
            {
                // Records are split on '\n' alone, so the '\r' of a CRLF ending is dropped here
                // before parsing.
                if (curLine.Length > 0 && curLine[^1] == '\r')
                    curLine.Length--;
                var resolved = curLine.ToString();
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    totalDataRows++;
                    rows.Add(ParseLine(resolved));
                }
            }
            else if (sawNonWhitespace)
            {
                // Whitespace-only records past the cap are not counted, matching the blank-line
                // skip while collecting.
                totalDataRows++;
            }
            curLine.Clear();
            sawNonWhitespace = false;
            // Once the cap is met, later records are only scanned for content and counted, never
            // stored, so memory stays flat however long the file is. With a cap of 100, record 101
            // onward only raises totalDataRows.
            collectingText = rows.Count < cap;
        }

        while ((readCount = await sr.ReadAsync(buf.AsMemory(), ct)) > 0)
        {
            var chunk = buf.AsSpan(0, readCount);
            var start = 0;
            while (start < chunk.Length)
            {
                var nl = chunk[start..].IndexOf('\n');
                var end = nl < 0 ? chunk.Length : start + nl;
                var span = chunk[start..end];

                if (collectingText)
                    curLine.Append(span);
                else if (!sawNonWhitespace)
                {
                    // Only the first non-whitespace character matters, so the scan stops there and
                    // later pieces of the same record are not scanned again.
                    for (var i = 0; i < span.Length; i++)
                    {
                        if (!char.IsWhiteSpace(span[i])) { sawNonWhitespace = true; break; }
                    }
                }

                // No newline is left in this chunk, so the partial record stays in curLine or
                // sawNonWhitespace and continues with the next read.
                if (nl < 0)
                    break;

                FinalizeCurLine();
                start = end + 1;
            }
        }
        // A last record with no trailing newline is closed here. A file ending in '\n' leaves
        // nothing pending and adds no empty record.
        if (curLine.Length > 0 || sawNonWhitespace)
            FinalizeCurLine();

        return (headers, rows, totalDataRows, encodingNote);
    }

    /// <summary>
    /// Tolerant of quoted fields — spreadsheet exports wrap values that
    /// contain a comma; an unquoted split would shift every following value
    /// in the row. NUL characters are dropped.
    /// </summary>
    internal static List<string> ParseLine(string line)
    {
        var out1 = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '\0') continue;
            if (inQuotes)
            {
                if (c == '"')
                {
                    // A doubled quote inside a quoted field yields one literal quote. A single one
                    // closes the field, and any text after it joins the same value.
                    if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else inQuotes = false;
                }
                else sb.Append(c);
            }
            else if (c == ',')
            {
                out1.Add(sb.ToString());
                sb.Clear();
            }
            else if (c == '"' && IsBlank(sb))
            {
                // A quote opens a quoted field only before any non-blank text. Leading spaces are
                // discarded, so ` "a,b"` gives `a,b`, while a quote after text stays literal.
                sb.Clear();
                inQuotes = true;
            }
            else sb.Append(c);
        }
        // The last field is always added, so "a," gives two values and an empty line gives one
        // empty value.
        out1.Add(sb.ToString());
        return out1;
    }

    /// <summary>
    /// Whether the builder holds only whitespace so far; a quote opens a
    /// quoted field only in that case.
    /// </summary>
    private static bool IsBlank(StringBuilder sb)
    {
        for (var i = 0; i < sb.Length; i++)
            if (!char.IsWhiteSpace(sb[i])) return false;
        return true;
    }

    /// <summary>
    /// Rows wider than the header: a cell that begins with a space is re-joined
    /// onto the preceding cell (a comma inside an unquoted value) until the row
    /// fits. Rows that still don't match the header width are removed. Returns
    /// how many rows were repaired and how many were removed.
    /// </summary>
    internal static (int repaired, int overlong) RepairOverlongRows(int headerCount, List<List<string>> rows)
    {
        var repaired = 0;
        for (var r = 0; r < rows.Count; r++)
        {
            var row = rows[r];
            if (EffectiveCount(row) <= headerCount) continue;
            var fixedRow = new List<string>(row);
            // Merging needs a preceding cell, so the scan starts at index 1. After a merge, i
            // stays put so the next cell is tested against the grown one.
            var i = 1;
            while (i < fixedRow.Count && EffectiveCount(fixedRow) > headerCount)
            {
                // Only a cell that starts with a space and has other content counts as a
                // continuation. With a header of 2, ["Smith", " John", "42"] becomes ["Smith,
                // John", "42"].
                if (fixedRow[i].Length > 0 && fixedRow[i][0] == ' ' && !string.IsNullOrWhiteSpace(fixedRow[i]))
                {
                    fixedRow[i - 1] += "," + fixedRow[i];
                    fixedRow.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
            // A row that cannot be brought to the header width is left unchanged here and is
            // dropped by the RemoveAll below.
            if (EffectiveCount(fixedRow) != headerCount) continue;
            rows[r] = fixedRow;
            repaired++;
        }
        // Rows narrower than the header are kept. Only rows still wider are removed and counted.
        var overlong = rows.RemoveAll(row => EffectiveCount(row) > headerCount);
        return (repaired, overlong);
    }

    /// <summary>Column count of a row, ignoring trailing blank cells.</summary>
    private static int EffectiveCount(List<string> row)
    {
        // Trailing blank cells don't count, so ["a", "", " "] has width 1 and a trailing comma
        // never makes a row overlong.
        var n = row.Count;
        while (n > 0 && string.IsNullOrWhiteSpace(row[n - 1])) n--;
        return n;
    }

    /// <summary>
    /// Each sentence starts with a space so the note can be appended straight after another
    /// message. Both counts at zero give an empty string.
    /// </summary>
    private static string OverlongNote(int repaired, int removed) =>
        (repaired > 0 ? $" {repaired} row(s) had a comma inside an unquoted value and were rejoined." : "")
        + (removed > 0 ? $" {removed} row(s) had more values than the header row and could not be rejoined, so were skipped." : "");
}
