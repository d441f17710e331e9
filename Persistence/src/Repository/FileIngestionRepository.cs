using System.Data;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Persistence.Mappings.UploadMappings;
using Persistence.Postgres;

namespace Persistence.Repository;

/// <summary>
/// Generic CSV/Excel ingestion. A CSV (and, because of the OSS-stack constraint, only CSV/TXT here)
/// is parsed into a TMP_ PostgreSQL table with every column text and a generated ImportId, then
/// logged in the FileStore housekeeping table. Universal for all sources; the mapping/posting stage
/// builds on this staged table. Excel (xlsx/xls) is reserved for the spreadsheet-lib consolidation
/// (it was deliberately not introduced as a one-off dependency now).
/// </summary>
public sealed partial class FileIngestionRepository : IFileIngestionRepository
{
    private readonly PgConnectionFactory _pg;
    private const string TmpPrefix = "TMP_";
    private const int ProgressReportInterval = 25000;

    public FileIngestionRepository(PgConnectionFactory pg)
    {
        _pg = pg;
    }

    public async Task<IReadOnlyList<FileStoreItemDto>> ListFilesAsync(int take, CancellationToken ct = default)
    {
        // A take of zero or less falls back to 200.
        if (take <= 0) take = 200;
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // When FileStore is absent, an empty list is returned instead of the query failing.
        if (!await ObjectExistsAsync(conn, "FileStore", ct))
            return Array.Empty<FileStoreItemDto>();

        // The join is used only when a_pipe and its sourcetable column both exist. Otherwise the
        // second query reports MappingActive as false.
        var mappingJoin = await ObjectExistsAsync(conn, "a_pipe", ct)
                          && await ColExistsAsync(conn, "a_pipe", "sourcetable", ct);
        // One row per file name, newest run wins. Multiple historical FileStore rows can exist for the
        // same file; showing them all was confusing users. The newest row is kept purely for ordering.
        // TableExists looks the table up as QuoteIdent named it: lower-cased and quoted.
        var sql = mappingJoin
            ? @"SELECT * FROM (
                    SELECT DISTINCT ON (lower(coalesce(f.filename,'')))
                        f.id AS Id, f.filename AS FileName, coalesce(f.tablename,'') AS TableName,
                        f.executiontime AS ExecutionTime, f.status AS Status,
                        CASE WHEN to_regclass(quote_ident(lower(f.tablename))) IS NOT NULL THEN true ELSE false END AS TableExists,
                        coalesce(m.active,false) AS MappingActive,
                        NULL::int AS MapEventId, NULL::int AS MapClassId
                    FROM filestore f
                    LEFT JOIN a_pipe m ON m.sourcetable = f.tablename
                    ORDER BY lower(coalesce(f.filename,'')), f.executiontime DESC, f.id DESC
                ) d
                ORDER BY executiontime DESC, id DESC
                LIMIT @take"
            : @"SELECT * FROM (
                    SELECT DISTINCT ON (lower(coalesce(f.filename,'')))
                        f.id AS Id, f.filename AS FileName, coalesce(f.tablename,'') AS TableName,
                        f.executiontime AS ExecutionTime, f.status AS Status,
                        CASE WHEN to_regclass(quote_ident(lower(f.tablename))) IS NOT NULL THEN true ELSE false END AS TableExists,
                        false AS MappingActive,
                        NULL::int AS MapEventId, NULL::int AS MapClassId
                    FROM filestore f
                    ORDER BY lower(coalesce(f.filename,'')), f.executiontime DESC, f.id DESC
                ) d
                ORDER BY executiontime DESC, id DESC
                LIMIT @take";

        var rows = await conn.QueryAsync<FileStoreListRow>(new CommandDefinition(sql, new { take }, cancellationToken: ct));

        // File-exists is a single filesystem pass per configured intake folder, not a per-row probe.
        var stems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Folders that don't exist are skipped, and the folder list is read once for the whole
        // result.
        foreach (var dir in await GetArchiveDirsAsync(conn, ct))
            if (Directory.Exists(dir)) stems.UnionWith(Directory.EnumerateFiles(dir).Select(Path.GetFileNameWithoutExtension));

        // Example: FileName "Sales" matches the archived "Sales.csv". A blank name never matches.
        return rows.Select(r => new FileStoreItemDto
        {
            Id = r.Id,
            FileName = r.FileName ?? "",
            TableName = r.TableName ?? "",
            ExecutionTime = r.ExecutionTime,
            Status = r.Status,
            TableExists = r.TableExists,
            // FileStore.FileName drops the ".csv" extension while the archived file keeps it, so match on the stem.
            FileExists = !string.IsNullOrWhiteSpace(r.FileName)
                         && stems.Contains(r.FileName),
            MappingActive = r.MappingActive,
            MappedTarget = r.MapEventId.HasValue ? $"Event {r.MapEventId}"
                         : r.MapClassId.HasValue ? $"Class {r.MapClassId}" : ""
        }).ToList();
    }

    public async Task<FileIngestResultDto> IngestAsync(string fileName, Stream content, long length, CancellationToken ct = default)
    {
        var resp = new FileIngestResultDto { FileName = fileName ?? "" };
        // A zero length is rejected before anything is read or any table is touched.
        if (content is null || length == 0) { resp.Errors.Add("file required"); return resp; }

        // Path.GetFileName removes any directory part from the name the client sent.
        var baseName = Path.GetFileName(fileName ?? "");
        if (string.IsNullOrWhiteSpace(baseName)) { resp.Errors.Add("file name required"); return resp; }

        var ext = Path.GetExtension(baseName);
        if (!ext.Equals(".csv", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
        {
            resp.Errors.Add("Only .csv/.txt files are ingested in this build (got '" + ext + "'). Excel ingestion lands with the WS6 OSS-spreadsheet-lib consolidation — save as CSV.");
            return resp;
        }

        // Example: "Pupil list.csv" becomes "Pupil_list", giving the table "TMP_Pupil_list". Any
        // other characters are left to QuoteIdent.
        var baseNameNoExt = Path.GetFileNameWithoutExtension(baseName).Replace(" ", "_").Trim();
        if (string.IsNullOrEmpty(baseNameNoExt)) { resp.Errors.Add("could not derive a table name from the file"); return resp; }

        var tableName = TmpPrefix + baseNameNoExt;
        // PostgreSQL cuts identifiers longer than 63 bytes without an error, so two long file
        // names could end up on the same table. Rejecting the name here keeps one file per staging
        // table.
        if (Encoding.UTF8.GetByteCount(tableName) > 63) { resp.Errors.Add("file name too long — '" + tableName + "' exceeds 63 bytes"); return resp; }

        var tableQuoted = QuoteIdent(tableName);

        (List<string>? headers, List<List<string>>? dataRows, int _, string encodingNote) parsed;
        // Parse exceptions are reported as errors instead of being thrown to the caller.
        try { parsed = await ReadCsvAsync(content, ct); }
        catch (Exception ex) { resp.Errors.Add("CSV parse failed: " + ex.Message); return resp; }

        var columns = NormaliseHeaders(parsed.headers!);
        if (columns.Count == 0) { resp.Errors.Add("no columns found in the file header row"); return resp; }
        var overlong = RepairOverlongRows(parsed.headers!.Count, parsed.dataRows!);

        resp.TableName = tableName;
        resp.ColumnCount = columns.Count;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Loading a file with the same stem replaces its earlier staging table and every row in
        // it. The drop, create and COPY run as separate statements, so a failed COPY returns with
        // the new, empty table in place and no FileStore row.
        await using (var drop = new NpgsqlCommand("DROP TABLE IF EXISTS " + tableQuoted + ";", conn))
            await drop.ExecuteNonQueryAsync(ct);

        var create = new StringBuilder();
        // importid is GENERATED ALWAYS, so the COPY column list below leaves it out and PostgreSQL
        // numbers the rows in load order.
        create.Append($"CREATE TABLE {tableQuoted} ( \"importid\" integer GENERATED ALWAYS AS IDENTITY");
        foreach (var c in columns) create.Append($", {QuoteIdent(c)} text NULL");
        create.Append(" );");
        await using (var createCmd = new NpgsqlCommand(create.ToString(), conn))
            await createCmd.ExecuteNonQueryAsync(ct);

        var colList = string.Join(", ", columns.Select(QuoteIdent));

        try
        {
            // Binary COPY expects each row to carry exactly as many fields as colList names, in
            // the same order. The inner loop therefore always writes columns.Count values per row.
            await using var importer = await conn.BeginBinaryImportAsync($"COPY {tableQuoted} ({colList}) FROM STDIN (FORMAT BINARY)", ct);
            foreach (var row in parsed.dataRows!)
            {
                await importer.StartRowAsync(ct);
                for (var i = 0; i < columns.Count; i++)
                {
                    // A row shorter than the header is padded with NULLs rather than rejected.
                    // Cells past columns.Count are never written.
                    if (i < row.Count && row[i] is not null)
                        await importer.WriteAsync(row[i], NpgsqlDbType.Varchar, ct);
                    else
                        await importer.WriteNullAsync(ct);
                }
            }
            await importer.CompleteAsync(ct);
        }
        catch (Exception ex)
        {
            resp.Errors.Add(BulkCopyError.Describe(ex));
            return resp;
        }

        // The log row is written only after CompleteAsync succeeds, so a failed load leaves no
        // FileStore entry.
        await using (var cmd = new NpgsqlCommand(
            @"INSERT INTO filestore (filename, executiontime, status, tablename, rowcount)
              VALUES (@FileName, now(), true, @TableName, @RowCount);", conn))
        {
            // The stored name has no extension and has its spaces turned into underscores.
            // ListFilesAsync and ResolveOriginalFileAsync find the archived file by matching on
            // this stem.
            cmd.Parameters.AddWithValue("@FileName", baseNameNoExt);
            cmd.Parameters.AddWithValue("@TableName", tableName);
            cmd.Parameters.AddWithValue("@RowCount", parsed.dataRows!.Count);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        resp.Success = true;
        resp.RowsLoaded = parsed.dataRows!.Count;
        resp.Message = $"Loaded {parsed.dataRows.Count} row(s) into {tableName} ({columns.Count} column(s))."
                       + OverlongNote(overlong.repaired, overlong.overlong)
                       + TextEncodingDetector.DescribeSuffix(parsed.encodingNote);
        return resp;
    }

    public async Task<IReadOnlyList<UploadTargetOptionDto>> GetUploadTargetsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // When the target table or its uploadcolumns column is absent, no targets are returned
        // instead of the query failing.
        if (!await ObjectExistsAsync(conn, "a_pipe", ct)
            || !await ColExistsAsync(conn, "a_pipe", "uploadcolumns", ct))
            return Array.Empty<UploadTargetOptionDto>();

        // Only rows that have a source table and at least one upload column are returned. A
        // missing priority reads as 100.
        var rows = (await conn.QueryAsync<UploadTargetOptionDto>(new CommandDefinition(
            @"SELECT sourcetable AS SourceTable, coalesce(targetlabel,'') AS TargetLabel,
                     coalesce(uploadcolumns,'') AS UploadColumns, active AS Active,
                     coalesce(priority,100) AS Priority, coalesce(description,'') AS Description
              FROM a_pipe
              WHERE sourcetable IS NOT NULL AND coalesce(uploadcolumns,'') <> ''
              ORDER BY sourcetable",
            cancellationToken: ct))).AsList();

        // Drop columns the destination can't correctly receive (e.g. enrichment-only count columns) using
        // the data-driven map.
        foreach (var t in rows)
        {
            // A source table with no entry in the map offers every upload column. Example: "a,
            // b,,c" splits to [a, b, c].
            var notOffered = KnownSourceAliases.NotOfferedBySourceTable.GetValueOrDefault(t.SourceTable);
            t.OfferedColumns = t.UploadColumns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(c => notOffered == null || !notOffered.Contains(c)).ToList();
        }
        return rows;
    }

    /// <summary>Drops the saved Post filter for a source table — the caller intent is a GUI reset.</summary>
    public async Task<bool> ClearSavedFilterAsync(string sourceTable, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        return await ImportFilterStore.ClearAsync(conn, sourceTable, ct);
    }

    private static (string? Error, Dictionary<string, List<string>> HeaderToCols) ValidateMapping(UploadVocabulary vocab, List<DataUploadMappingEntryDto?> mappings)
    {
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in vocab.OrderedCols) known[c] = c;

        var headerToCols = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in mappings)
        {
            if (m is null || string.IsNullOrWhiteSpace(m.Header)) continue;
            // A header is registered even when its target is blank. An empty list makes
            // SelectColumns keep nothing for it.
            if (!headerToCols.TryGetValue(m.Header, out var cols))
                headerToCols[m.Header] = cols = new List<string>();

            var col = (m.Column ?? "").Trim();
            if (col.Length == 0) continue;
            // Target names match case-insensitively, and the vocabulary's own spelling is the one
            // stored.
            if (!known.TryGetValue(col, out var canonical))
                return ("Unknown target column '" + col + "'.", headerToCols);
            // A target column can be fed by only one header, but one header can feed several
            // target columns. The first conflict ends validation.
            if (!used.Add(canonical))
                return ("Column '" + canonical + "' is mapped to more than one CSV header.", headerToCols);
            cols.Add(canonical);
        }
        return (null, headerToCols);
    }

    private static (List<int> KeepIdx, List<string> KeepCols) SelectColumns(List<string> headers, Dictionary<string, List<string>> headerToCols)
    {
        var keepIdx = new List<int>();
        var keepCols = new List<string>();
        var seenCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            // Only the first occurrence of a header is used, compared case-insensitively. Example:
            // with headers [Name, Id, name] and Name mapped to [First, Display], the result is
            // KeepIdx [0,0] and KeepCols [First, Display].
            if (!seenHeaders.Add(headers[i]) || !headerToCols.TryGetValue(headers[i], out var cols)) continue;
            foreach (var col in cols)
            {
                if (!seenCols.Add(col)) continue;
                keepIdx.Add(i);
                keepCols.Add(col);
            }
        }
        return (keepIdx, keepCols);
    }

    private static async Task DropStagingAsync(NpgsqlConnection conn, string tableQuoted, CancellationToken ct)
    {
        await using var drop = new NpgsqlCommand("DROP TABLE IF EXISTS " + tableQuoted + ";", conn);
        await drop.ExecuteNonQueryAsync(ct);
    }

    public async Task<string> GetFileStoreTableAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT tablename FROM filestore WHERE id = @id", new { id }, cancellationToken: ct));
    }

    public async Task<bool> DeleteFileAsync(int id, bool dropTable, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var table = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT coalesce(tablename, '') FROM filestore WHERE id = @id", new { id }, cancellationToken: ct));
        // A null result means no FileStore row matched. An empty or NULL tablename still deletes
        // the row, just without a drop.
        if (table is null) return false;   // not a FileStore row (e.g. a SQL-pipeline upload) — nothing to delete

        // The table is dropped before the log row is deleted, so a failed drop leaves the row in
        // place to retry.
        if (dropTable && !string.IsNullOrWhiteSpace(table))
            await using (var drop = new NpgsqlCommand("DROP TABLE IF EXISTS " + QuoteIdent(table) + ";", conn))
                await drop.ExecuteNonQueryAsync(ct);

        var n = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM filestore WHERE id = @id", new { id }, cancellationToken: ct));
        // A false result means the row was already gone when the DELETE ran.
        return n > 0;
    }

    /// <summary>
    /// Locates the raw uploaded file for a FileStore row by globbing the file's stem
    /// across every configured FileArchiveFolder and taking the first hit.
    /// </summary>
    public async Task<(string FullPath, string ContentType)?> ResolveOriginalFileAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var stem = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT filename FROM filestore WHERE id = @id", new { id }, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(stem)) return null;           // not a FileStore row (SQL-pipeline upload)

        var folders = await GetArchiveDirsAsync(conn, ct);
        // No configured folders means there is nothing to search.
        if (folders.Count == 0) return null;         // settings table missing or no folders configured

        foreach (var folder in folders)
        {
            if (!Directory.Exists(folder)) continue;
            // FileStore.FileName drops the ".csv" extension while the archived file keeps it,
            // so glob with a trailing wildcard, keep only the files of exactly that stem and let
            // the caller use the matched path as-is.
            var hits = Directory.EnumerateFiles(folder, stem + "*")
                .Where(p => Path.GetFileNameWithoutExtension(p).Equals(stem, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 0) continue;
            var path = hits[0];
            var ext = Path.GetExtension(path);
            // The content type is chosen from the extension with case ignored. Unknown extensions
            // fall back to a generic binary type.
            return (path, ext.ToUpperInvariant() switch
            {
                ".XLSX" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".XLS" => "application/vnd.ms-excel",
                ".XLSM" => "application/vnd.ms-excel.sheet.macroenabled.12",
                ".CSV" => "text/csv; charset=utf-8",
                ".TXT" => "text/plain; charset=utf-8",
                _ => "application/octet-stream"
            });
        }
        return null;
    }

    public async Task<IReadOnlyList<UploadErrorDto>> GetErrorsAsync(int take, CancellationToken ct = default)
    {
        // A take of zero or less falls back to 100.
        if (take <= 0) take = 100;
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Upl_ErrorLog holds the upload audit; AD_ErrorLog holds harvest/staging import failures.
        // Either may be absent on a fresh PG — include what's there.
        var parts = new List<string>();
        // Each log table is included only if it exists, so the union covers whichever logs are
        // present.
        if (await ObjectExistsAsync(conn, "Upl_ErrorLog", ct))
            parts.Add("SELECT 'Upload' AS Source, errormsg, errordate, event FROM upl_errorlog");
        if (await ObjectExistsAsync(conn, "AD_ErrorLog", ct))
            parts.Add("SELECT 'Harvest' AS Source, errormsg, errordate, event FROM ad_errorlog");
        if (parts.Count == 0) return Array.Empty<UploadErrorDto>();

        // UNION ALL keeps duplicate entries, and LIMIT applies after both logs are merged and
        // sorted newest first.
        var sql = "SELECT Source, coalesce(errormsg,'') AS ErrorMsg, errordate AS ErrorDate, coalesce(event,'') AS Event "
                  + "FROM ( " + string.Join(" UNION ALL ", parts) + " ) x ORDER BY errordate DESC LIMIT @take";
        var rows = await conn.QueryAsync<UploadErrorDto>(new CommandDefinition(sql, new { take }, cancellationToken: ct));
        return rows.AsList();
    }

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
        var fields = new List<string>();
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
                fields.Add(sb.ToString());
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
        fields.Add(sb.ToString());
        return fields;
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

    public async Task<FileIngestResultDto> AppendRowsAsync(
        string tableName, Stream content, long length,
        string? collectorColumn, string? collectorId, CancellationToken ct = default)
    {
        // tableName may still be null here; the checks below come after this.
        var result = new FileIngestResultDto { FileName = tableName ?? "" };

        if (content is null || length == 0) { result.Errors.Add("file required"); return result; }
        if (string.IsNullOrWhiteSpace(tableName)) { result.Errors.Add("table name required"); return result; }
        if (string.IsNullOrWhiteSpace(collectorColumn)) { result.Errors.Add("collector column required"); return result; }
        if (string.IsNullOrWhiteSpace(collectorId)) { result.Errors.Add("collectorId required"); return result; }
        // PostgreSQL silently truncates identifiers longer than 63 bytes, so a longer name
        // would create or match a different table than the one named here.
        if (Encoding.UTF8.GetByteCount(tableName) > 63) { result.Errors.Add($"staging table '{tableName}' exceeds 63 bytes"); return result; }

        // parse the CSV
        List<string> header;
        List<List<string>> rows;
        try { (header, rows, _, _) = await ReadCsvAsync(content, ct); }
        catch (Exception ex) { result.Errors.Add($"CSV parse failed: {ex.Message}"); return result; }

        var columns = NormaliseHeaders(header);
        if (columns.Count == 0) { result.Errors.Add("no columns found in the file header row"); return result; }
        // Every copied row carries the collector id in the collector column, which the staging
        // table gains like any new column, so the delete below finds this collector's earlier rows.
        var collectorIdx = columns.FindIndex(c => c.Equals(collectorColumn, StringComparison.OrdinalIgnoreCase));
        if (collectorIdx < 0) { columns.Add(collectorColumn!); collectorIdx = columns.Count - 1; }

        result.TableName = tableName;
        result.ColumnCount = columns.Count;

        var quotedTable = QuoteIdent(tableName);

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // create the staging table once; later files just add any new columns
        if (!await ObjectExistsAsync(conn, tableName, ct))
        {
            // importid is generated by the server and is left out of the COPY column list;
            // GENERATED ALWAYS rejects values supplied for it.
            var ddl = new StringBuilder($"CREATE TABLE {quotedTable} ( \"importid\" integer GENERATED ALWAYS AS IDENTITY");
            foreach (var c in columns) ddl.Append($", {QuoteIdent(c)} text NULL");
            ddl.Append(" );");
            await using var createCmd = new NpgsqlCommand(ddl.ToString(), conn);
            await createCmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            // add any columns this file introduces that the staging table lacks
            var existing = (await conn.QueryAsync<string>(new CommandDefinition(
                @"SELECT lower(column_name) FROM information_schema.columns
                  WHERE table_schema='public' AND lower(table_name)=lower(@t)",
                new { t = tableName }, cancellationToken: ct))).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Both sides are compared in lower case, so a header differing from an existing column
            // only by case adds no second column.
            foreach (var c in columns.Where(c => !existing.Contains(c.ToLowerInvariant())))
            {
                await using var alter = new NpgsqlCommand($"ALTER TABLE {quotedTable} ADD COLUMN {QuoteIdent(c)} text NULL;", conn);
                await alter.ExecuteNonQueryAsync(ct);
            }
        }

        // COPY BINARY this file's rows
        var quotedCols = string.Join(", ", columns.Select(QuoteIdent));

        // The CREATE and ALTER statements above run outside this transaction, so new columns stay
        // even when the load below fails.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // drop any rows already loaded for this collector so re-uploading the
            // file is idempotent (replace, not append duplicates).
            await using (var del = new NpgsqlCommand(
                $"DELETE FROM {quotedTable} WHERE {QuoteIdent(collectorColumn!)} = @c;", conn, tx))
            {
                del.Parameters.AddWithValue("@c", collectorId!);
                await del.ExecuteNonQueryAsync(ct);
            }

            // The COPY runs on the same connection inside the open transaction. If anything throws
            // before commit, disposing tx rolls back the delete and the copied rows together.
            var importer = await conn.BeginBinaryImportAsync(
                $"COPY {quotedTable} ({quotedCols}) FROM STDIN (FORMAT BINARY)", ct);
            try
            {
                foreach (var row in rows)
                {
                    await importer.StartRowAsync(ct);
                    for (int i = 0; i < columns.Count; i++)
                    {
                        // Short rows are padded with NULL; cells beyond the header count are
                        // dropped.
                        if (i == collectorIdx)
                            await importer.WriteAsync(collectorId!, NpgsqlTypes.NpgsqlDbType.Text, ct);
                        else if (i < row.Count && row[i] is not null)
                            await importer.WriteAsync(row[i], NpgsqlTypes.NpgsqlDbType.Text, ct);
                        else
                            await importer.WriteNullAsync(ct);
                    }
                }
                // Without CompleteAsync, disposing the importer cancels the COPY and no rows are
                // written.
                await importer.CompleteAsync(ct);
            }
            finally { await importer.DisposeAsync(); }

            // record the file in filestore
            await using var store = new NpgsqlCommand(
                @"INSERT INTO filestore (filename, executiontime, status, tablename, rowcount)
                  VALUES (@FileName, now(), true, @TableName, @RowCount);", conn, tx);
            store.Parameters.AddWithValue("@FileName", tableName);
            store.Parameters.AddWithValue("@TableName", tableName);
            store.Parameters.AddWithValue("@RowCount", rows.Count);
            await store.ExecuteNonQueryAsync(ct);

            await tx.CommitAsync(ct);
        }
        catch (Exception ex)
        {
            // Failures are reported in Errors rather than thrown, and Success stays false.
            result.Errors.Add(BulkCopyError.Describe(ex));
            return result;
        }

        result.Success = true;
        result.RowsLoaded = rows.Count;
        result.Message = $"Appended {rows.Count} row(s) for collector '{collectorId}' into {tableName} ({columns.Count} column(s)).";
        return result;
    }

    /// <summary>
    /// Expected failures come back as Success false with a Message rather than an exception.
    /// </summary>
    public async Task<ImportFilterValuesResponseDto> GetImportFilterValuesAsync(
        string fileName,
        Stream content,
        long length,
        string sourceTable,
        CancellationToken ct = default)
    {
        var response = new ImportFilterValuesResponseDto();
        if (content is null || length == 0)
        {
            response.Message = "file required";
            return response;
        }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The destination is checked before parsing, so an unknown sourceTable never costs a file
        // read.
        var vocab = await LoadUploadVocabularyAsync(conn, sourceTable, ct);
        if (vocab is null)
        {
            response.Message = $"'{sourceTable}' has no known destination.";
            return response;
        }

        List<string> headers;
        List<List<string>> rows;
        // Only the last path segment of the file name is passed on, and a null name becomes empty.
        try
        {
            (headers, rows, _, _) = await ReadTableAsync(content, Path.GetFileName(fileName ?? ""), ct);
        }
        catch (InvalidDataException ex)
        {
            // InvalidDataException messages are shown unchanged; other parse errors get the "CSV
            // parse failed" prefix.
            response.Message = ex.Message;
            return response;
        }
        catch (Exception ex)
        {
            response.Message = $"CSV parse failed: {ex.Message}";
            return response;
        }

        if (headers.Count == 0)
        {
            response.Message = "no columns found in the file header row";
            return response;
        }

        // This runs before counting, so TotalRows and the column values reflect the repaired rows.
        RepairOverlongRows(headers.Count, rows);
        response.TotalRows = rows.Count;
        response.Columns = ImportRowFilter.CountValues(headers, rows);
        response.SavedFilter = await ImportFilterStore.ReadAsync(conn, sourceTable, ct);
        response.Success = true;
        return response;
    }

    /// <summary>
    /// Loads a file into ONE <b>named, expected source table</b>. The table is dropped and created anew as a
    /// staging copy (identity <c>importid</c> + every expected column as <c>text</c>), the rows are streamed
    /// in with Npgsql <c>BeginBinaryImportAsync</c>, and the load is registered in <c>filestore</c>.
    /// Because it DROPs first, re-uploading simply refreshes.
    /// </summary>
    public async Task<FileIngestResultDto> IngestMappedFileAsync(Stream content, long length, string fileName, string sourceTable,
        List<DataUploadMappingEntryDto?> mappings, MappedIngestOptionsDto? options, string? sourceKey, CancellationToken ct,
        Action<string, int, int?>? onProgress = null)
    {
        var result = new FileIngestResultDto { FileName = fileName ?? "" };
        // A zero length counts as no file. Only zero is rejected here.
        if (content == null || length == 0) { result.Errors.Add("file required"); return result; }
        if (mappings == null || mappings.Count == 0) { result.Errors.Add("mappings required"); return result; }
        // GetFileName strips any directory part, so only the bare name is used as the label
        // and for the extension check.
        var safeName = Path.GetFileName(fileName ?? "");
        if (string.IsNullOrWhiteSpace(safeName)) { result.Errors.Add("file name required"); return result; }
        var ext = Path.GetExtension(safeName).ToLowerInvariant();

        // Reject legacy .xls here: such a workbook cannot be read, and the usual cause is a
        // password-protected export.
        if (ext == ".xls")
        {
            result.Errors.Add("This looks like an older Excel file (.xls) or a password-protected workbook, " +
                              "which CV cannot read. Open it in Excel, save it as an Excel Workbook " +
                              "(.xlsx) or as CSV with no password, and load that.");
            return result;
        }
        if (ext != ".csv" && ext != ".txt" && ext != ".xlsx" && ext != ".xlsm")
        {
            result.Errors.Add("Only CSV (.csv, .txt) and Excel (.xlsx) files can be loaded (got '" + ext + "').");
            return result;
        }

        // Only TMP_-prefixed names get past here, which keeps the DROP below confined to
        // staging tables.
        if (string.IsNullOrWhiteSpace(sourceTable) ||
            !sourceTable.StartsWith(TmpPrefix, StringComparison.OrdinalIgnoreCase))
        {
            result.Errors.Add("sourceTable must be a TMP_ staging table."); return result;
        }
        // PostgreSQL truncates identifiers longer than 63 bytes, so a longer name would
        // silently address a different table from the one the caller named.
        if (Encoding.UTF8.GetByteCount(sourceTable) > 63)
        { result.Errors.Add("staging table '" + sourceTable + "' exceeds 63 bytes"); return result; }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Which columns the upload is expected to carry. No vocabulary = unknown table: only the raw
        // ingest applies.
        var vocab = await LoadUploadVocabularyAsync(conn, sourceTable, ct);
        if (vocab is null)
        {
            result.Errors.Add("'" + sourceTable + "' has no known destination — use the raw ingest instead.");
            return result;
        }
        var (mapError, mapped) = ValidateMapping(vocab, mappings);
        if (mapError != null) { result.Errors.Add(mapError); return result; }

        List<string> cols; List<List<string>> rows; string? xmlNote;
        try
        {
            (cols, rows, _, xmlNote) = await ReadTableAsync(content, safeName, ct, null,
                onProgress == null ? null : n => onProgress("Reading the file", n, null));
        }
        catch (InvalidDataException e) { result.Errors.Add(e.Message); return result; }
        catch (Exception e) { result.Errors.Add("CSV parse failed: " + e.Message); return result; }

        // Repair rows that run past the header, so stray cells cannot read as uploaded data.
        var repaired = RepairOverlongRows(cols.Count, rows);

        // The column rules, if any, run before a single row is loaded: a wrongly built rule should
        // say so here and carry nothing to the database.
        var filter = options?.RowFilter;
        var filteredOut = 0;
        if (ImportRowFilter.HasRules(filter))
        {
            var filterError = ImportRowFilter.Validate(filter!, cols);
            if (filterError != null) { result.Errors.Add(filterError); return result; }
            onProgress?.Invoke("Filtering the rows", rows.Count, null);
            filteredOut = ImportRowFilter.Apply(filter!, cols, rows);
            // Apply removes rows from the list in place and returns how many it removed, so an
            // empty list here means every row was filtered out.
            if (rows.Count == 0)
            {
                result.Errors.Add($"The filter ({ImportRowFilter.Describe(filter!)}) keeps none of the file's " +
                    $"{filteredOut} row(s), so nothing was loaded.");
                return result;
            }
        }

        var (keep, bulkCols) = SelectColumns(cols, mapped);
        if (bulkCols.Count == 0) { result.Errors.Add("No columns mapped — nothing to load."); return result; }

        // Required columns are checked before the table is touched, so a mapping that lacks
        // them leaves the existing staging table in place.
        var missing = ImportRequirements.MissingMessage(sourceTable, vocab.OrderedCols, bulkCols);
        if (missing != null) { result.Errors.Add(missing); return result; }

        result.TableName = sourceTable;
        result.ColumnCount = bulkCols.Count;

        // The table name is interpolated into DDL and DML below, so it is always used in this
        // quoted form.
        var tbl = QuoteIdent(sourceTable);

        // Recreate the staging table: an identity importid plus every expected column as text.
        var drop = new NpgsqlCommand($"DROP TABLE IF EXISTS {tbl};", conn);
        // Every check that can reject the file runs above this point, so a rejected upload
        // leaves the previous staged load untouched.
        await using (drop)
            await drop.ExecuteNonQueryAsync(ct);

        var create = new StringBuilder();
        create.Append($"CREATE TABLE {tbl} ( \"importid\" integer GENERATED ALWAYS AS IDENTITY");
        foreach (var col in vocab.OrderedCols)
        {
            // importid is already declared as the identity column, and declaring it a second
            // time would make the CREATE fail.
            if (!col.Equals("importid", StringComparison.OrdinalIgnoreCase))
                create.Append($", {QuoteIdent(col)} text NULL");
        }
        create.Append(" );");
        var createCmd = new NpgsqlCommand(create.ToString(), conn);
        await using (createCmd)
            await createCmd.ExecuteNonQueryAsync(ct);

        var columnList = string.Join(", ", bulkCols.Select(QuoteIdent));
        try
        {
            var copy = $"COPY {tbl} ({columnList}) FROM STDIN (FORMAT BINARY)";
            await using var importer = await conn.BeginBinaryImportAsync(copy, ct);
            var loaded = 0;
            foreach (var line in rows)
            {
                await importer.StartRowAsync(ct);
                for (var i = 0; i < keep.Count; i++)
                {
                    var srcIdx = keep[i];
                    // Each row writes one value per kept index, so a row shorter than the
                    // header, or a null cell, becomes NULL rather than shifting the later
                    // values into the wrong columns.
                    if (srcIdx < line.Count && line[srcIdx] != null)
                        await importer.WriteAsync(line[srcIdx], NpgsqlDbType.Text, ct);
                    else
                        await importer.WriteNullAsync(ct);
                }
                loaded++;
                // The interval keeps progress callbacks sparse on large files, and the call
                // after CompleteAsync reports the final total.
                if (onProgress != null && loaded % ProgressReportInterval == 0)
                    onProgress("Loading into the database", loaded, rows.Count);
            }
            // Npgsql commits the COPY only here. Disposing the importer without completing it
            // cancels the whole import.
            await importer.CompleteAsync(ct);
            // Report the final count once the import has completed.
            onProgress?.Invoke("Loading into the database", loaded, rows.Count);
        }
        catch (Exception e)
        {
            result.Errors.Add(BulkCopyError.Describe(e));
            return result;
        }

        // Drop rows with no usable identity: a blank line would otherwise land as a junk record.
        // The rule comes from the table's own identity columns, never hardcoded.
        var identityCols = ImportRequirements.IdentityColumns(sourceTable, vocab.OrderedCols);
        // Only mapped identity columns are tested. An unmapped one is NULL on every row and
        // would delete the whole load.
        var dropCols = identityCols.Where(c => bulkCols.Contains(c)).ToList();
        var removed = 0;
        if (dropCols.Count > 0)
        {
            // The conditions are joined with OR, so a row is dropped when any identity column
            // is NULL, empty or only whitespace.
            var where = string.Join(" OR ",
                dropCols.Select(c => "coalesce(btrim(" + QuoteIdent(c) + "), '') = ''"));
            var deleteCmd = new NpgsqlCommand($"DELETE FROM {tbl} WHERE {where}", conn);
            await using (deleteCmd)
                removed = await deleteCmd.ExecuteNonQueryAsync(ct);
        }

        // Default-the-blanks: an expected column left unmapped is filled with the import date.
        foreach (var d in ImportRequirements.UnmappedDefaults(sourceTable, vocab.OrderedCols, bulkCols))
        {
            // There is no WHERE clause, so every row gets the same server-side date. The value
            // is written as text to match the column type.
            var upd = new NpgsqlCommand(
                $"UPDATE {tbl} SET {QuoteIdent(d)} = to_char(current_date, 'YYYY-MM-DD')", conn);
            await using (upd)
                await upd.ExecuteNonQueryAsync(ct);
        }

        // Upload value check against the target table; on the first error the staging table is
        // dropped so a re-upload lands clean.
        if (!string.IsNullOrEmpty(vocab.TargetLabel))
        {
            var dataUploadColumns = await DataUploadValueCheck.GetColumnsAsync(conn, vocab.TargetLabel!, bulkCols, ct);
            if (dataUploadColumns.Count > 0)
            {
                var dropCheck = await DataUploadValueCheck.ApplyAsync(conn, vocab.TargetLabel!, QuoteIdent(vocab.TargetLabel!), tbl,
                    dataUploadColumns, options?.ValueResolutions, ct);
                if (dropCheck != null)
                {
                    // No filestore row is written on this path, so a failed check never shows
                    // up as a recorded load.
                    await DropStagingAsync(conn, tbl, ct);
                    result.Errors.Add(dropCheck);
                    return result;
                }
            }
        }

        var dateNote = await DateNoteAsync(conn, tbl, bulkCols, keep, cols, onProgress, rows.Count, ct);

        // TMP_Application gets a sort index once per upload.
        if (sourceTable.Equals("TMP_Application", StringComparison.OrdinalIgnoreCase))
        {
            onProgress?.Invoke("Preparing the staged rows for import", rows.Count, null);
            try
            {
                var index = new NpgsqlCommand(
                    $"CREATE INDEX IF NOT EXISTS ix_tmp_application_asis_sort ON {tbl} " +
                    "((lower(assetid)), (lower(applicationid)), version DESC NULLS LAST);", conn);
                await using (index)
                {
                    // A large staged table can take long to sort, so the index gets a generous timeout.
                    index.CommandTimeout = 900;
                    // Npgsql's CommandTimeout is in seconds, so this allows fifteen minutes.
                    await index.ExecuteNonQueryAsync(ct);
                }
            }
            catch (Exception ex)
            {
                // The load already succeeded, so do not fail the whole file.
                try { await LogUploadErrorAsync("ingest-mapped", "TMP_Application sort index not created: " + ex.Message, CancellationToken.None); }
                catch { /* logging is best-effort */ }
            }
        }

        // Write the filestore row that records this load.
        var itemLabel = Path.GetFileNameWithoutExtension(safeName).Replace(" ", "_").Trim();
        // A name made of only an extension, such as ".csv", yields an empty label, so the
        // table name stands in for it.
        if (string.IsNullOrEmpty(itemLabel)) itemLabel = sourceTable;
        var hasKey = !string.IsNullOrEmpty(sourceKey);
        // When no source key is supplied, the sourcekey column is left out of the insert
        // entirely rather than written as NULL.
        var insertSql = hasKey
            ? "INSERT INTO filestore (filename, executiontime, status, tablename, rowcount, sourcekey)\r\n                VALUES (@FileName, now(), true, @TableName, @RowCount, @SourceKey);"
            : "INSERT INTO filestore (filename, executiontime, status, tablename, rowcount)\r\n                VALUES (@FileName, now(), true, @TableName, @RowCount);";
        var stamp = new NpgsqlCommand(insertSql, conn);
        await using (stamp)
        {
            // @RowCount is the rows actually loaded: rows dropped for carrying no identity are not rows that
            // reached the table.
            stamp.Parameters.AddWithValue("@FileName", itemLabel);
            stamp.Parameters.AddWithValue("@TableName", sourceTable);
            // For example, 1,000 rows that survived the filter with 12 dropped for a blank
            // identity are recorded as 988.
            stamp.Parameters.AddWithValue("@RowCount", rows.Count - removed);
            if (hasKey) stamp.Parameters.AddWithValue("@SourceKey", sourceKey!);
            await stamp.ExecuteNonQueryAsync(ct);
        }

        // How many rows the filter left out, so the node can say what it threw away.
        var filterNote = ImportRowFilter.HasRules(filter)
            ? $" The filter ({ImportRowFilter.Describe(filter!)}) left out {filteredOut} row(s)."
            : "";
        // With SaveFilter set but no rules declared, any previously saved filter for this
        // table is removed.
        if (options?.SaveFilter == true)
        {
            // Keep the rule for the next file, or retire a saved one this import no longer declares.
            if (ImportRowFilter.HasRules(filter))
            {
                await ImportFilterStore.SaveAsync(conn, sourceTable, filter!, options.FilterSavedBy ?? "", ct);
                filterNote += " It is saved for the next file.";
            }
            else if (await ImportFilterStore.ClearAsync(conn, sourceTable, ct))
                filterNote += " The saved filter was removed.";
        }
        result.Success = true;
        // This is the same figure written to filestore, so the result and the stored record
        // agree.
        result.RowsLoaded = rows.Count - removed;
        result.Message =
            $"Loaded {rows.Count - removed} row(s) into {sourceTable} " +
            $"({bulkCols.Count} mapped column(s), {vocab.OrderedCols.Count} expected column(s) present)." +
            filterNote +
            (removed > 0 ? $" {removed} row(s) had no " + string.Join(" or ", dropCols) + " and were skipped." : "") +
            OverlongNote(repaired.repaired, repaired.overlong) + dateNote + xmlNote;
        return result;
    }

    public async Task<FileIngestResultDto> IngestAsync(
        Stream content, string fileName, string sourceTable, long length, bool append, string? existingBatchId,
        int? uploadedBy, CancellationToken ct)
    {
        // Null names become empty strings, so the result is always safe to serialise.
        var result = new FileIngestResultDto { FileName = fileName ?? "", SourceTable = sourceTable ?? "" };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var vocab = await LoadUploadVocabularyAsync(conn, sourceTable, ct);
        if (vocab is null)
        {
            result.Errors.Add($"'{sourceTable}' has no known destination — use the raw ingest instead.");
            return result;
        }
        result.TargetLabel = vocab.TargetLabel;
        return await ProcessTableAsync(content, fileName, sourceTable, length, vocab,
            append, existingBatchId, uploadedBy, result, ct);
    }

    /// <summary>
    /// Loads a file into its known source table: each header that names an upload column, or an alias of one,
    /// feeds that column. The table is rebuilt from the vocabulary's columns unless <paramref name="append"/>,
    /// which adds to it (creating it when absent); the load is registered in <c>filestore</c>.
    /// </summary>
    private async Task<FileIngestResultDto> ProcessTableAsync(Stream content, string fileName, string sourceTable, long length,
        UploadVocabulary vocab, bool append, string? existingBatchId, int? uploadedBy, FileIngestResultDto result,
        CancellationToken ct)
    {
        if (content is null || length == 0) { result.Errors.Add("file required"); return result; }
        if (!sourceTable.StartsWith(TmpPrefix, StringComparison.OrdinalIgnoreCase) || Encoding.UTF8.GetByteCount(sourceTable) > 63)
        { result.Errors.Add("sourceTable must be a TMP_ staging table."); return result; }
        var safeName = Path.GetFileName(fileName ?? "");

        List<string> cols; List<List<string>> rows; string note;
        try { (cols, rows, _, note) = await ReadTableAsync(content, safeName, ct); }
        catch (InvalidDataException e) { result.Errors.Add(e.Message); return result; }
        catch (Exception e) { result.Errors.Add("CSV parse failed: " + e.Message); return result; }
        if (cols.Count == 0) { result.Errors.Add("no columns found in the file header row"); return result; }
        var repaired = RepairOverlongRows(cols.Count, rows);

        // Ignored headers feed nothing; the rest feed the upload column they name or alias.
        var headers = NormaliseHeaders(cols);
        var byHeader = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in headers)
            if (!vocab.IgnoreHeaders.Contains(h) && vocab.AliasMap.TryGetValue(h, out var col))
                byHeader[h] = new List<string> { col };
        var (keep, bulkCols) = SelectColumns(headers, byHeader);
        if (bulkCols.Count == 0) { result.Errors.Add("No columns mapped — nothing to load."); return result; }
        var missing = ImportRequirements.MissingMessage(sourceTable, vocab.OrderedCols, bulkCols);
        if (missing != null) { result.Errors.Add(missing); return result; }

        result.TableName = sourceTable;
        result.ColumnCount = bulkCols.Count;
        var tbl = QuoteIdent(sourceTable);

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // One transaction: a failed load leaves the table as it was and no filestore row.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            if (!append) await DropStagingAsync(conn, tbl, ct);
            var create = new StringBuilder($"CREATE TABLE IF NOT EXISTS {tbl} ( \"importid\" integer GENERATED ALWAYS AS IDENTITY");
            foreach (var c in vocab.OrderedCols.Where(c => !c.Equals("importid", StringComparison.OrdinalIgnoreCase)))
                create.Append($", {QuoteIdent(c)} text NULL");
            create.Append(" );");
            await using (var createCmd = new NpgsqlCommand(create.ToString(), conn))
                await createCmd.ExecuteNonQueryAsync(ct);

            await using (var importer = await conn.BeginBinaryImportAsync(
                $"COPY {tbl} ({string.Join(", ", bulkCols.Select(QuoteIdent))}) FROM STDIN (FORMAT BINARY)", ct))
            {
                foreach (var row in rows)
                {
                    await importer.StartRowAsync(ct);
                    // A row shorter than the header, or a null cell, becomes NULL.
                    foreach (var i in keep)
                        if (i < row.Count && row[i] is not null)
                            await importer.WriteAsync(row[i], NpgsqlDbType.Text, ct);
                        else
                            await importer.WriteNullAsync(ct);
                }
                await importer.CompleteAsync(ct);
            }

            var itemLabel = Path.GetFileNameWithoutExtension(safeName).Replace(" ", "_").Trim();
            await using (var stamp = new NpgsqlCommand(
                @"INSERT INTO filestore (filename, executiontime, status, tablename, rowcount)
                  VALUES (@FileName, now(), true, @TableName, @RowCount);", conn))
            {
                stamp.Parameters.AddWithValue("@FileName", itemLabel.Length > 0 ? itemLabel : sourceTable);
                stamp.Parameters.AddWithValue("@TableName", sourceTable);
                stamp.Parameters.AddWithValue("@RowCount", rows.Count);
                await stamp.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        catch (Exception e)
        {
            result.Errors.Add(BulkCopyError.Describe(e));
            return result;
        }

        result.Success = true;
        result.RowsLoaded = rows.Count;
        result.Message = $"{(append ? "Appended" : "Loaded")} {rows.Count} row(s) into {sourceTable} " +
                         $"({bulkCols.Count} mapped column(s), {vocab.OrderedCols.Count} expected column(s) present)." +
                         OverlongNote(repaired.repaired, repaired.overlong) + note;
        return result;
    }

    public async Task<FileParseResponseDto> ParseAsync(
        Stream? content, string? fileName, string? sourceTable, long length, CancellationToken ct)
    {
        var result = new FileParseResponseDto { FileName = fileName ?? "", SourceTable = sourceTable ?? "" };
        // A zero-length upload counts as no file.
        if (content is null || length == 0)
        {
            result.Errors.Add("file required");
            return result;
        }
        if (string.IsNullOrWhiteSpace(sourceTable))
        {
            result.Errors.Add("sourceTable required");
            return result;
        }

        await using var conn  = _pg.Create();
        await conn.OpenAsync(ct);

        var vocab = await LoadUploadVocabularyAsync(conn, sourceTable, ct);
        if (vocab is null)
        {
            result.Errors.Add($"'{sourceTable}' has no known destination — use the raw ingest instead.");
            return result;
        }
        result.TargetLabel = vocab.TargetLabel;

        List<string> cols;
        List<List<string>> rows;
        int total;
        string note;
        try
        {
            // only the first 100 rows are needed — parse stops there instead of reading the whole file
            (cols, rows, total, note) = await ReadTableAsync(
                content, fileName, ct, maxDataRows: 100);
        }
        catch (InvalidDataException e)
        {
            result.Errors.Add(e.Message);
            return result;
        }
        catch (Exception e)
        {
            // Other failures get a prefix, while InvalidDataException messages above are passed on
            // unchanged.
            result.Errors.Add($"CSV parse failed: {e.Message}");
            return result;
        }
        if (cols.Count == 0)
        {
            result.Errors.Add("no columns found in the file header row");
            return result;
        }
        result.Columns = cols;
        result.TotalRows = total;
        // Only 50 rows go back to the caller, but the mapping suggestion below sees every parsed
        // sample row, up to 100.
        result.SampleRows = rows.Take(50).ToList();
        (result.TargetColumns, result.HeaderMappings) = MappingSuggestionBuilder.Build(
            cols, rows, vocab.OrderedCols, vocab.ColTypes, vocab.AliasMap, vocab.FieldAlias, null,
            ignoreHeaders: vocab.IgnoreHeaders, notOffered: vocab.NotOffered, displayNames: vocab.DisplayNames);
        // This depends on the target columns produced by the mapping suggestion, so it must run
        // after it.
        result.RequiredFields = ImportRequirements.RequiredFields(
            sourceTable, result.TargetColumns.Select(c => c.Column));
        result.DefaultTodayColumns = ImportRequirements.DefaultTodayColumns(
            sourceTable, vocab.OrderedCols);
        result.AssumedTodayColumns = ImportRequirements.AssumedTodayColumns(
            sourceTable, vocab.OrderedCols);
        // The target label is coalesced to an empty string, so an empty label means there is no
        // value-check lookup.
        if (!string.IsNullOrEmpty(vocab.TargetLabel))
            result.ValueCheckColumns = await DataUploadValueCheck.GetColumnsAsync(
                conn, vocab.TargetLabel, result.TargetColumns.Select(c => c.Column), ct);
        result.SavedFilter = await ImportFilterStore.ReadAsync(conn, sourceTable, ct);
        result.Success = true;
        result.Message = $"{total} row(s), {cols.Count} column(s). Review the mapping, then load." + note;
        return result;
    }

    /// <summary>
    /// The data-upload vocabulary for a source table: destination label and upload columns from a_pipe,
    /// header aliases and ignored / hidden headers from <see cref="KnownSourceAliases"/>.
    /// Returns null when a_pipe or its uploadcolumns column is missing, or when
    /// <paramref name="sourceTable"/> has no destination row.
    /// </summary>
    private static async Task<UploadVocabulary?> LoadUploadVocabularyAsync(
        NpgsqlConnection conn, string sourceTable, CancellationToken ct)
    {
        // A missing table or column is reported as "no known destination" rather than as a SQL
        // error.
        if (!await ObjectExistsAsync(conn, "a_pipe", ct)
            || !await ColExistsAsync(conn, "a_pipe", "uploadcolumns", ct))
            return null;

        await using var tCmd = new NpgsqlCommand(
            "SELECT coalesce(targetlabel,'')::text, coalesce(uploadcolumns,'')::text\r\n" +
            "              FROM a_pipe WHERE sourcetable = @t::citext", conn);
        tCmd.Parameters.AddWithValue("@t", sourceTable);
        string targetLabel = "";
        string uploadCols = "";
        await using (var rd = await tCmd.ExecuteReaderAsync(ct))
        {
            // Only the first matching row is read; with no row, both values stay empty and the
            // lookup returns null below.
            if (await rd.ReadAsync(ct))
            {
                targetLabel = rd.GetString(0);
                uploadCols = rd.GetString(1);
            }
        }
        if (string.IsNullOrWhiteSpace(uploadCols)) return null;

        var orderedCols = new List<string>();
        var colTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var aliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fieldAlias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var colSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Example: " Amount, amount ,Date" gives the columns [amount, date]. Duplicates keep their
        // first position, and every column is typed "text".
        foreach (var cTok in uploadCols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var cName = cTok.ToLowerInvariant();
            if (colSet.Add(cName))
            {
                orderedCols.Add(cName);
                colTypes[cName] = "text";
            }
            // Each column maps to itself before any alias is added, so a header equal to a column
            // name always resolves to that column and no alias can take it over.
            aliasMap[cName] = cName;
        }

        // An alias is kept only when it points at an upload column and isn't already taken, so the
        // first mapping for a given alias wins.
        if (KnownSourceAliases.BySourceTable.TryGetValue(sourceTable, out var aliases))
            foreach (var (alias, canonical) in aliases)
                if (colSet.Contains(canonical) && !aliasMap.ContainsKey(alias))
                    aliasMap[alias] = canonical;

        // Falls back to an empty set, so IgnoreHeaders is never null, while NotOffered and
        // DisplayNames may be.
        var ignored = KnownSourceAliases.IgnoredBySourceTable.TryGetValue(sourceTable, out var ig)
            ? ig : (IReadOnlySet<string>)new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // This can still be empty when uploadcolumns holds only commas or spaces, such as " , ".
        return orderedCols.Count == 0 ? null
            : new UploadVocabulary(
                targetLabel,
                orderedCols,
                colTypes,
                aliasMap,
                fieldAlias,
                ignored,
                KnownSourceAliases.NotOfferedBySourceTable.GetValueOrDefault(sourceTable),
                KnownSourceAliases.DisplayNameBySourceTable.GetValueOrDefault(sourceTable));
    }

    private sealed record UploadVocabulary(
        string TargetLabel,
        List<string> OrderedCols,
        Dictionary<string, string> ColTypes,
        Dictionary<string, string> AliasMap,
        Dictionary<string, string> FieldAlias,
        IReadOnlySet<string> IgnoreHeaders,
        IReadOnlySet<string>? NotOffered,
        IReadOnlyDictionary<string, string>? DisplayNames);

    /// <summary>
    /// Retrieves the filename for a given file id and locates the most recent file in any matching archive directory.
    /// Returns filename and latest matching filepath or null if none found.
    /// </summary>
    public async Task<(string baseName, string filepath)?> GetDecompressionFileInfoAsync(
        int id,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // 1) Get the base filename for this file id
        const string fileSql = "SELECT filename FROM filestore WHERE id = @id";

        var baseName = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition(fileSql, new { id }, cancellationToken: ct));

        // A missing row or a blank filename returns null before any directory is searched.
        if (string.IsNullOrWhiteSpace(baseName))
            return null;

        // 2) Get all archive directories from settings
        var archiveDirs = await GetArchiveDirsAsync(conn, ct);

        // 3) Search in each archive directory for a matching file, choosing the latest by last write time
        foreach (var dir in archiveDirs)
        {
            if (!Directory.Exists(dir))
                continue;

            // Only this directory's files are ranked. The first directory in settings order with
            // any match wins, even if a later one holds a newer file. A file matches when its name
            // without the extension is the stored filename, case ignored.
            var latestFile = Directory
                .EnumerateFiles(dir)
                .Where(f => Path.GetFileNameWithoutExtension(f).Equals(baseName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (latestFile is not null)
            {
                // The first element is the matched file's own name, not the stored filename.
                return (Path.GetFileName(latestFile), latestFile);
            }
        }

        return null;
    }

    public async Task<DataUploadValueCheckResponseDto> CheckUploadValuesAsync(
        Stream content,
        long length,
        string sourceTable,
        string fileName,
        List<DataUploadMappingEntryDto> mappings,
        ImportRowFilterDto rowFilter,
        CancellationToken ct)
    {
        var result = new DataUploadValueCheckResponseDto();

        if (content is null || length == 0)
        {
            result.Message = "file required";
            return result;
        }
        if (mappings is null || mappings.Count == 0)
        {
            result.Message = "mappings required";
            return result;
        }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        UploadVocabulary? vocab = await LoadUploadVocabularyAsync(conn, sourceTable, ct);
        if (vocab is null)
        {
            result.Message = $"'{sourceTable}' has no known destination.";
            return result;
        }

        var (mapError, byTarget) = ValidateMapping(vocab, mappings);
        if (mapError is not null) { result.Message = mapError; return result; }

        List<string> headers;
        List<List<string>> rows;
        try
        {
            (headers, rows, _, _) = await ReadTableAsync(content, Path.GetFileName(fileName ?? ""), ct);
        }
        catch (InvalidDataException ex) { result.Message = ex.Message; return result; }
        catch (Exception ex) { result.Message = $"CSV parse failed: {ex.Message}"; return result; }

        var filterError = ImportRowFilter.Validate(rowFilter, headers);
        if (filterError is not null) { result.Message = filterError; return result; }
        // The row filter runs before staging, so rows it excludes never show up in the report.
        ImportRowFilter.Apply(rowFilter, headers, rows);

        var (indices, bulkCols) = SelectColumns(headers, byTarget);

        List<string> existing = string.IsNullOrEmpty(vocab.TargetLabel)
            ? new List<string>()
            : await DataUploadValueCheck.GetColumnsAsync(conn, vocab.TargetLabel, bulkCols, ct);

        result.Success = true;
        // When no mapped column exists at the destination, the check succeeds but stays
        // disabled and nothing is staged.
        if (existing.Count == 0) return result;

        result.Enabled = true;

        // Pairs each destination column with its position in bulkCols and drops names the
        // destination has that were not mapped. The hi value then indexes indices to find the
        // cell in each file row.
        var stagable = existing.Select(c => (col: c, hi: bulkCols.IndexOf(c)))
                                .Where(x => x.hi >= 0)
                                .ToList();

        // A temp table lives as long as the session, so one left on this session would make
        // CREATE fail without the DROP.
        var tempColumnsDdl =
            "DROP TABLE IF EXISTS pg_temp.\"cv_valuecheck_file\"; " +
            "CREATE TEMP TABLE \"cv_valuecheck_file\" (" +
            string.Join(", ", stagable.Select(x => $"{QuoteIdent(x.col)} text NULL")) + ");";

        // Capture any failure, dispose the command, then rethrow it.
        Exception? error = null;
        await using (var ddl = new NpgsqlCommand(tempColumnsDdl, conn))
        {
            try { await ddl.ExecuteNonQueryAsync(ct); }
            catch (Exception ex) { error = ex; }
        }
        if (error is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();

        var stagingCopy = "COPY \"cv_valuecheck_file\" " +
                          $"({string.Join(", ", stagable.Select(x => QuoteIdent(x.col)))}) FROM STDIN (FORMAT BINARY)";
        var importer = await conn.BeginBinaryImportAsync(stagingCopy, ct);
        try
        {
            foreach (var row in rows)
            {
                await importer.StartRowAsync(ct);
                foreach (var (col, hi) in stagable)
                {
                    var i = indices[hi];
                    // A row shorter than the header, or a null cell, is written as NULL.
                    // Binary COPY needs exactly one value per listed column in every row.
                    if (i < row.Count && row[i] is not null)
                        await importer.WriteAsync(row[i], NpgsqlTypes.NpgsqlDbType.Text, ct);
                    else
                        await importer.WriteNullAsync(ct);
                }
            }
            // Rows are kept only once the import is completed. Disposing without this cancels
            // the COPY.
            await importer.CompleteAsync(ct);
        }
        catch (Exception ex) { error = ex; }
        // The importer is disposed before any rethrow so the connection leaves COPY mode.
        if (importer is not null)
            await importer.DisposeAsync();
        if (error is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();

        var filterValues = await DataUploadValueCheck.BuildReportAsync(
            conn, vocab.TargetLabel, QuoteIdent(vocab.TargetLabel),
            "\"cv_valuecheck_file\"", stagable.Select(x => x.col).ToList(), ct);

        result.Columns = filterValues;

        // Only "near" and "unknown" statuses count as needing a decision.
        result.Message = result.Columns.Any(c => c.Values.Any(v => v.Status is "near" or "unknown"))
            ? "Some values are not on the approved list. Choose what to do with each before you load."
            : "Every checked value is on the approved list.";
        return result;
    }

    /// <summary>
    /// Counts, per mapped <see cref="DateColumns"/> column, the staged values that do not read as a
    /// date, naming the file header they came from. Empty when every value reads.
    /// </summary>
    private static async Task<string> DateNoteAsync(NpgsqlConnection conn, string tbl, List<string> bulkCols,
        List<int> keep, List<string> cols, Action<string, int, int?>? onProgress, int rowCount, CancellationToken ct)
    {
        var note = new StringBuilder();
        for (var i = 0; i < bulkCols.Count; i++)
        {
            if (!DateColumns.Contains(bulkCols[i])) continue;
            onProgress?.Invoke("Checking the dates", rowCount, null);
            var col = QuoteIdent(bulkCols[i]);
            var values = await conn.QueryAsync<(string Value, int Rows)>(new CommandDefinition(
                $"SELECT btrim({col}), count(*)::int FROM {tbl} WHERE coalesce(btrim({col}), '') <> '' GROUP BY 1",
                cancellationToken: ct));
            var bad = values.Where(v => !LooksLikeDate(v.Value)).Sum(v => v.Rows);
            if (bad > 0)
                note.Append($" {bad} value(s) under {cols[keep[i]]} do not read as dates.");
        }
        return note.ToString();
    }

    /// <summary>Whether a cell reads as a date, in the invariant or the day-first (en-GB) form.</summary>
    private static bool LooksLikeDate(string value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)
        || DateTime.TryParse(value, System.Globalization.CultureInfo.GetCultureInfo("en-GB"), System.Globalization.DateTimeStyles.None, out _);
}
