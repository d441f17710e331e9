using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using System.IO.Compression;
using System.Text;
using System.Runtime.ExceptionServices;

namespace Persistence.Repository
{
    public sealed partial class FileIngestionRepository : IFileIngestionRepository
    {
        /// <summary>
        /// Loads a file into ONE <b>named, expected source table</b>. The table is dropped and created anew as a
        /// staging copy (identity <c>importid</c> + every expected column as <c>text</c>), the rows are streamed
        /// in with Npgsql <c>BeginBinaryImportAsync</c>, and the load is registered in <c>filestore</c>.
        /// Because it DROPs first, re-uploading simply refreshes.
        /// </summary>
        public async Task<FileIngestResultDto> IngestMappedFileAsync(Stream content, long length, string fileName, string sourceTable,
            List<ColumnMappingInputDto> mappings, IngestOptionsDto? options, string? sourceKey, CancellationToken ct,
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
            if (sourceTable.Length > 63)
            { result.Errors.Add("staging table '" + sourceTable + "' exceeds 63 characters"); return result; }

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
                var drop2 = new NpgsqlCommand($"DELETE FROM {tbl} WHERE {where}", conn);
                await using (drop2)
                    removed = await drop2.ExecuteNonQueryAsync(ct);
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
                OverlongNote(repaired.Item1, repaired.Item2) + dateNote + xmlNote;
            return result;
        }
    }
}
