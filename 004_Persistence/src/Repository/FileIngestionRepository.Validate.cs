using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;

namespace Persistence.Repository
{
    public sealed partial class FileIngestionRepository : IFileIngestionRepository
    {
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
            catch (InvalidDataException idx) { result.Message = idx.Message; return result; }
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

            error = null;

            var stagingCopy = $"COPY {"\"cv_valuecheck_file\""} " +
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
            importer = null;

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
    }
}
