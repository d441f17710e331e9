using System.Linq.Expressions;
using System.Text;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Domain.Models;
using Npgsql;
using NpgsqlTypes;
using Persistence.Mappings.UploadMappings;

namespace Persistence.Repository;

/// <summary>
/// Generic CSV/Excel ingestion. A CSV (and, because of the OSS-stack constraint, only CSV/TXT here)
/// is parsed into a TMP_ PostgreSQL table with every column text and a generated ImportId, then
/// logged in the FileStore housekeeping table. Universal for all sources; the mapping/posting stage
/// builds on this staged table. Excel (xlsx/xls) is reserved for the spreadsheet-lib consolidation
/// in WS6 (it was deliberately not introduced as a one-off dependency now).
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
        var sql = mappingJoin
            ? @"SELECT * FROM (
                    SELECT DISTINCT ON (lower(coalesce(f.filename,'')))
                        f.id AS Id, f.filename AS FileName, coalesce(f.tablename,'') AS TableName,
                        f.executiontime AS ExecutionTime, f.status AS Status,
                        CASE WHEN to_regclass(f.tablename) IS NOT NULL THEN true ELSE false END AS TableExists,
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
                        CASE WHEN to_regclass(f.tablename) IS NOT NULL THEN true ELSE false END AS TableExists,
                        false AS MappingActive,
                        NULL::int AS MapEventId, NULL::int AS MapClassId
                    FROM filestore f
                    ORDER BY lower(coalesce(f.filename,'')), f.executiontime DESC, f.id DESC
                ) d
                ORDER BY executiontime DESC, id DESC
                LIMIT @take";

        var rows = await conn.QueryAsync<FileStoreListRow>(new CommandDefinition(sql, new { take }, cancellationToken: ct));

        // File-exists is a single filesystem pass per configured intake folder, not a per-row probe.
        var stems = new List<string>();
        // Folders that don't exist are skipped, and the folder list is read once for the whole
        // result.
        foreach (var dir in await GetArchiveDirsAsync(conn, ct))
            if (Directory.Exists(dir)) stems.AddRange(Directory.EnumerateFiles(dir).Select(Path.GetFileNameWithoutExtension));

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
                         && stems.Any(s => s.StartsWith(r.FileName, StringComparison.OrdinalIgnoreCase)),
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
        if (tableName.Length > 63) { resp.Errors.Add("file name too long — '" + tableName + "' exceeds 63 characters"); return resp; }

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
        await using (var drop = new NpgsqlCommand(create.ToString(), conn))
            await drop.ExecuteNonQueryAsync(ct);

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
                       + OverlongNote(overlong.repaired, overlong.fullyRepaired)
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

    public async Task<FileParseResponseDto> ParseForMappingAsync(string sourceTable, Stream content, string fileName, long length, CancellationToken ct = default)
    {
        var resp = new FileParseResponseDto { SourceTable = sourceTable ?? "" };
        if (content is null || length == 0) { resp.Message = "Please select a CSV file."; return resp; }

        var baseName = Path.GetFileName(fileName ?? "");
        var ext = Path.GetExtension(baseName);
        // A file name that is null or empty has no extension and is rejected here.
        if (!ext.Equals(".csv", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
        { resp.Message = "Only .csv/.txt files are supported (save Excel as CSV)."; return resp; }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var vocab = await LoadUploadVocabularyAsync(conn, resp.SourceTable, ct);
        // The vocabulary is checked before the file is parsed, so an unconfigured target never
        // reads the stream.
        if (vocab.OrderedCols.Count == 0) { resp.Message = $"No uploadable columns are configured for '{resp.SourceTable}'."; return resp; }

        (List<string>? headers, List<List<string>>? dataRows, int totalBeforePreview, string encodingNote) parsed;
        // Only 5 rows are kept for the preview, while totalBeforePreview still counts every data
        // row.
        try { parsed = await ReadCsvAsync(content, ct, previewRows: 5); }
        catch (Exception ex) { resp.Message = "CSV parse failed: " + ex.Message; return resp; }
        if (parsed.headers is null || parsed.headers.Count == 0) { resp.Message = "The file has no header row."; return resp; }

        resp.FileName = baseName;
        resp.Headers = parsed.headers;
        resp.CsvTotalRows = parsed.totalBeforePreview;
        resp.PreviewRows = parsed.dataRows!;
        resp.UploadColumns = vocab.OrderedCols;
        resp.RequiredColumns = vocab.RequiredOrdered();
        resp.SuggestedMappings = MatchSuggestions(parsed.headers, vocab);
        resp.Success = true;
        resp.Message = $"Parsed {parsed.totalBeforePreview} row(s); showing {resp.PreviewRows.Count} preview row(s)."
                       + (parsed.totalBeforePreview < 50 ? " (very few rows — check the separator/quoting.)" : "")
                       + TextEncodingDetector.DescribeSuffix(parsed.encodingNote);
        return resp;
    }

    public async Task<FileIngestResultDto> IngestMappedAsync(string fileName, Stream content, long length, string sourceTable, List<DataUploadMappingEntryDto?> mappings, Action<string, int, int?>? onProgress = null, CancellationToken ct = default, string? sourceKey = null, MappedIngestOptionsDto? options = null)
    {
        var resp = new FileIngestResultDto { FileName = fileName ?? "" };
        if (content is null || length == 0) { resp.Errors.Add("file required"); return resp; }
        if (mappings is null || mappings.Count == 0) { resp.Errors.Add("map at least one CSV column"); return resp; }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var vocab = await LoadUploadVocabularyAsync(conn, (sourceTable ?? "").Trim(), ct);
        // The mapping is checked before the stream is read, so a bad mapping never parses the
        // file.
        var (mapError, headerToCols) = ValidateMapping(vocab, mappings);
        if (mapError is not null) { resp.Errors.Add(mapError); return resp; }
        (List<string>? headers, List<List<string>>? dataRows, int _, string encodingNote) parsed;
        try { parsed = await ReadCsvAsync(content, ct); }
        catch (Exception ex) { resp.Errors.Add("CSV parse failed: " + ex.Message); return resp; }
        if (parsed.headers is null || parsed.dataRows is null) { resp.Errors.Add("the file has no header row"); return resp; }

        var (keepIdx, keepCols) = SelectColumns(parsed.headers, headerToCols);
        if (keepIdx.Count == 0) { resp.Errors.Add("none of the mapped CSV headers exist in the file"); return resp; }

        // The caller's row-filter rules (if any) keep only the desired population. Target-derived
        // filter columns are carried through whether or not the user mapped them.
        var (rowsToLoad, preFilter) = ApplyRowFilter(parsed.dataRows, keepIdx, keepCols, options?.RowFilter);
        // An empty result is an error only when filter rules were supplied. A file with no data
        // rows and no rules still creates an empty staging table.
        if (options?.RowFilter is { Rules.Count: > 0 } && !rowsToLoad.Any())
        { resp.Errors.Add(ReconciliationBanner.EmptySelection(preFilter, parsed.dataRows.Count)); return resp; }

        // Optional business rules + per-column short/long-variable resolution.
        // Create-if-missing, blank the rejected cells, then repair every lost value into a variable
        // newly created for the mapped destination — never an alias guessed from the CSV header.
        var repair = await ApplyRecordRulesAndVariablesAsync(conn, vocab, sourceTable, col => headerToCols.GetValueOrDefault(col) ?? new List<string>(), options, ct);
        var plan = repair.Plan;

        var stagingCols = keepCols;

        var trimNote = TrimToLongestValue(rowsToLoad);

        var gapFillNote = "";
        if (options?.GapFillCaptureKeyColumn == true && !string.IsNullOrWhiteSpace(options?.GapFillKeyColumn))
        {
            try
            {
                // When the file has duplicate headers, the later one overwrites the earlier here.
                // SelectColumns keeps the first one instead.
                var headerIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var hi = 0; hi < parsed.headers!.Count; hi++)
                    if (!string.IsNullOrWhiteSpace(parsed.headers[hi])) headerIndex[parsed.headers[hi]!.Trim()] = hi;
                int colIdx(string name) => headerIndex.TryGetValue(name, out var x) ? x : -1;
                var captureRaw = new List<(string Key, string Value, int RowOrdinal)>();
                // Capture reads every parsed row, including rows the row filter dropped.
                for (var ri = 0; ri < parsed.dataRows!.Count; ri++)
                {
                    var row = parsed.dataRows[ri];
                    Func<string?, string> val = n =>
                    {
                        var i = colIdx(n ?? "");
                        return i >= 0 && i < row.Count ? (row[i] ?? "").Trim() : "";
                    };
                    var key = val(options.GapFillKeyColumn);
                    if (string.IsNullOrEmpty(key)) continue;
                    foreach (var h in parsed.headers!)
                    {
                        var raw = (h ?? "").Trim();
                        if (!raw.StartsWith(GapFillCapture.IdColumnPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                        // The key column is skipped even when it carries the id prefix, so a key
                        // is never captured against itself.
                        if (h.Equals(options.GapFillKeyColumn, StringComparison.OrdinalIgnoreCase)) continue;
                        // Rename actions can replace the header before the prefix is stripped. The
                        // raw header is used when no action applies.
                        var aliasHit = RenameActionRunner.ApplyRenameActions(raw, options?.RenameActions);
                        var cont = (aliasHit ?? raw).Substring(GapFillCapture.IdColumnPrefix.Length);
                        if (!GapFillCapture.IsLoadableSource(cont)) continue;
                        var value = val(h);
                        // All() returns true on an empty string, so this empty check must stay
                        // ahead of the digit check.
                        if (string.IsNullOrEmpty(value)) continue;
                        if (!value.All(char.IsDigit)) continue;
                        captureRaw.Add((key!, value, ri));
                    }
                }
                var capture = GapFillCapture.ResolveAmbiguity(captureRaw);
                var captured = 0;
                foreach (var cap in capture)
                {
                    // These upserts run before the staging table is rebuilt and are not undone if
                    // the COPY below fails.
                    await using var ui = new NpgsqlCommand(GapFillCapture.UpsertSql, conn);
                    ui.Parameters.AddWithValue("key", cap.Key);
                    ui.Parameters.AddWithValue("col", cap.ColName);
                    ui.Parameters.AddWithValue("raw", cap.RawValue);
                    ui.Parameters.AddWithValue("sid", cap.SchoolYr);
                    ui.Parameters.AddWithValue("val", (object?)cap.ValueLong ?? DBNull.Value);
                    captured += await ui.ExecuteNonQueryAsync(ct);
                }
                gapFillNote = $" Gap-fill: captured {captured}.";
            }
            catch (Exception gapFillEx)
            {
                // A gap-fill failure does not stop the load. It only shows up in the result
                // message.
                gapFillNote = $" Gap-fill capture failed: {gapFillEx.Message}";
            }
        }

        var tableQuoted = QuoteIdent(repair.TmpName);
        await using (var drop = new NpgsqlCommand("DROP TABLE IF EXISTS " + tableQuoted + ";", conn))
            await drop.ExecuteNonQueryAsync(ct);

        var create = new StringBuilder();
        create.Append($"CREATE TABLE {tableQuoted} ( \"importid\" integer GENERATED ALWAYS AS IDENTITY");
        foreach (var c in stagingCols) create.Append($", {QuoteIdent(c)} text NULL");
        create.Append(" );");
        await using (var drop = new NpgsqlCommand(create.ToString(), conn))
            await drop.ExecuteNonQueryAsync(ct);

        var colList = string.Join(", ", stagingCols.Select(QuoteIdent));
        var rowsWritten = 0;
        try
        {
            await using var importer = await conn.BeginBinaryImportAsync($"COPY {tableQuoted} ({colList}) FROM STDIN (FORMAT BINARY)", ct);
            foreach (var row in rowsToLoad)
            {
                await importer.StartRowAsync(ct);
                // stagingCols is keepCols, so the number of fields written matches the COPY column
                // list. When one header feeds several columns, the same cell is written once for
                // each column.
                for (var i = 0; i < keepIdx.Count; i++)
                {
                    var v = keepIdx[i] < row.Count ? row[keepIdx[i]] : null;
                    if (v is not null) await importer.WriteAsync(v, NpgsqlDbType.Varchar, ct);
                    else await importer.WriteNullAsync(ct);
                }
                rowsWritten++;
                // Example: 60,000 rows report at 25,000 and 50,000, then once more at 60,000 after
                // CompleteAsync.
                if (rowsWritten % ProgressReportInterval == 0 && onProgress is not null)
                    onProgress(nameof(FileIngestionRepository.IngestMappedAsync), rowsWritten, rowsToLoad.Count);
            }
            await importer.CompleteAsync(ct);
            // Final tick so the UI shows 100% before the post step takes over.
            if (onProgress is not null)
                onProgress(nameof(FileIngestionRepository.IngestMappedAsync), rowsWritten, rowsToLoad.Count);
        }
        catch (Exception ex)
        {
            resp.Errors.Add(BulkCopyError.Describe(ex));
            return resp;
        }

        // Mapped path is DATA only — FileStore rows come from Excel/CSV ingest; uploads log to UploadHistory.

        resp.Success = true;
        // This counts rows after the row filter, not every parsed row.
        resp.RowsLoaded = rowsToLoad.Count;
        // Headline: call out an empty selection or a partial field fill BEFORE the raw counts, so
        // no operator reads this run as a clean success while a field sits empty. Partial rows are
        // detected once up front (cheap headline fact) regardless of whether a rule set was applied.
        var lostField = repair.RejectCountByViolatedVariable.Values.Sum();
        var partial = ReconciliationBanner.CountPartialFieldFill(rowsToLoad, keepIdx, keepCols,
            vocab.Required.IsEmpty ? null : vocab.Required);
        var verdict = ReconciliationBanner.Compose(
            parsed.dataRows.Count, rowsToLoad.Count, repair.Quarantined, repair.Errored,
            ReconciliationBanner.PrimaryRequiredLabel(vocab.RequiredOrdered()), lostField, partial);
        resp.Message = ReconciliationBanner.PrependHeadline(
            $"Loaded {rowsToLoad.Count} row(s) into {repair.TmpName}{ReconciliationBanner.RejectedClause(repair.RejectCount)}."
            + ReconciliationBanner.RepairClause(repair.AutoCreatedVariableCount, repair.QuarantinedVariableRows)
            + ReconciliationBanner.QuarantineClause(repair.Quarantined)
            + ReconciliationBanner.ErrorClause(repair.Errored)
            + trimNote
            + OverlongNote(0, 0)
            + ReconciliationBanner.PartialFieldFillClause(partial)
            + gapFillNote
            + TextEncodingDetector.DescribeSuffix(parsed.encodingNote), verdict);
        resp.ReconciliationVerdict = verdict;

        return resp;
    }

    public async Task<DataUploadValueCheckResponseDto> CheckValuesForMappingAsync(string sourceTable, Stream content, string fileName, long length, List<DataUploadMappingEntryDto?> mappings, CancellationToken ct = default, ImportRowFilterDto? rowFilter = null)
    {
        var resp = new DataUploadValueCheckResponseDto { SourceTable = sourceTable ?? "" };
        if (content is null || length == 0) { resp.Message = "Please select a CSV file."; return resp; }
        if (mappings is null || mappings.Count == 0) { resp.Message = "Create at least one mapping first."; return resp; }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var vocab = await LoadUploadVocabularyAsync(conn, resp.SourceTable, ct);
        var (mapError, headerToCols) = ValidateMapping(vocab, mappings);
        if (mapError is not null) { resp.Message = mapError; return resp; }
        (List<string>? headers, List<List<string>>? dataRows, int _, string encodingNote) parsed;
        // Error samples are capped at 50 rows per parse.
        try { parsed = await ReadCsvAsync(content, ct, errorSampleLimit: 50); }
        catch (Exception ex) { resp.Message = "CSV parse failed: " + ex.Message; return resp; }
        if (parsed.headers is null || parsed.dataRows is null) { resp.Message = "The file has no header row."; return resp; }

        var (keepIdx, keepCols) = SelectColumns(parsed.headers, headerToCols);
        if (keepIdx.Count == 0) { resp.Message = "None of the mapped CSV headers exist in the file."; return resp; }

        var (rows, loadedRowCount) = ApplyRowFilter(parsed.dataRows, keepIdx, keepCols, rowFilter);
        // The note appears only when the filter brings in columns that the user didn't map.
        var injectionNote = RowFilter.InjectionColumns(rowFilter?.Rules, keepCols).Count == 0 ? "" : " (incl. filter column(s))";

        // PASS 1 — required-field pre-scan (one walk).
        (int requiredMissing, List<DataUploadRowErrorDto> requiredSample) = ScanRequiredFields(rows, keepIdx, keepCols, vocab.Required, DataUploadValueCheckResponseDto.MaxErrorSample);

        // PASS 2 — type probing. Required-field rows are excluded so a row missing two fields doesn't
        // inflate counts; the dedicated Required columns own that signal. Invalid type values are NOT
        // excluded — they're exactly what the user wants to see here.
        var (typeCheck, typeNote) = await ProbeTypesAsync(conn, vocab, rows, keepIdx, keepCols, vocab.Required, ct);

        resp.Success = true;
        // Rows removed by the row filter count as rejected. This check never writes a staging
        // table.
        var rejectCount = parsed.dataRows.Count - rows.Count;
        // loadedRowCount is the pre-filter count that ApplyRowFilter returns, and quarantine and
        // error counts are zero because nothing is loaded.
        resp.ReconciliationVerdict = ReconciliationBanner.Compose(
            loadedRowCount, rows.Count, 0, 0,
            ReconciliationBanner.PrimaryRequiredLabel(vocab.RequiredOrdered()),
            lostField: 0,
            partialField: ReconciliationBanner.CountPartialFieldFill(
                rows, keepIdx, keepCols, vocab.Required.IsEmpty ? null : vocab.Required));
        resp.Message = ReconciliationBanner.PrependHeadline(
            $"CSV has {parsed.dataRows.Count} data rows. Checked {rows.Count} mapped uploadable row value(s){injectionNote}."
            + ReconciliationBanner.RejectedClause(rejectCount) + typeNote + TextEncodingDetector.DescribeSuffix(parsed.encodingNote),
            resp.ReconciliationVerdict);
        resp.RequiredFieldRows = requiredMissing;
        resp.RequiredFieldSampleErrors = requiredSample;
        resp.CurrentValueRows = typeCheck.CurrentRows;
        resp.IntegerRows = typeCheck.Integer;
        resp.BooleanRows = typeCheck.Boolean;
        resp.DateTimeRows = typeCheck.DateTime;
        resp.TimeRows = typeCheck.Time;
        resp.IntegerSampleErrors = typeCheck.IntegerSample;
        resp.BooleanSampleErrors = typeCheck.BooleanSample;
        resp.DateTimeSampleErrors = typeCheck.DateTimeSample;
        resp.TimeSampleErrors = typeCheck.TimeSample;
        return resp;
    }

    /// <summary>
    /// Loads the saved filter rules for a source table.
    /// </summary>
    public async Task<ImportFilterValuesResponseDto> FilterValuesAsync(string sourceTable, Stream content, string fileName, long length, CancellationToken ct = default)
    {
        var resp = new ImportFilterValuesResponseDto { SourceTable = sourceTable ?? "" };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The upload stream is not read. Only the saved rules for the source table are returned.
        var rules = await ImportFilterStore.LoadAsync(conn, resp.SourceTable, ct);
        if (rules.Count == 0)
        {
            resp.Message = $"No saved Post filter for {sourceTable}.";
            return resp;
        }
        resp.Rules = rules.Select(r => new FilterRuleDto(r.Column, r.Values.ToList())).ToList();
        resp.Success = true;
        resp.Message = $"{sourceTable}: {rules.Count} saved rule(s) joined with OR.";
        return resp;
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
            "SELECT tablename FROM filestore WHERE id = @id", new { id }, cancellationToken: ct));
        // A NULL tablename means no FileStore row matched. An empty tablename still deletes the
        // row, just without a drop.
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
            // so glob with a trailing wildcard and let the caller use the matched path as-is.
            var hits = Directory.EnumerateFiles(folder, stem + "*").ToList();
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
}
