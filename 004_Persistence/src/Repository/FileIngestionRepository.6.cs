using System.IO.Compression;
using System.Text;
using Application.Common.Helper;
using Application.DbContext;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

public sealed partial class FileIngestionRepository : IFileIngestionRepository
{
    public async Task<FileIngestResultDto> IngestAsync(
        Stream content, string fileName, string sourceTable, long length, bool append, string? existingBatchId,
        int? uploadedBy, CancellationToken ct)
    {
        // Null names become empty strings, so the result is always safe to serialise.
        var result = new FileIngestResultDto { FileName = fileName ?? "", SourceTable = sourceTable ?? "" };

        var vocab = await LoadUploadVocabularyAsync(_pg.Create(), sourceTable, ct);
        if (vocab is null)
        {
            result.Errors.Add($"'{sourceTable}' has no known destination — use the raw ingest instead.");
            return result;
        }
        result.TargetLabel = vocab.TargetLabel;
        return await ProcessTableAsync(content, fileName, sourceTable, length, vocab,
            append, existingBatchId, uploadedBy, result, ct);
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
                content, fileName, ct, maxSampleRows: 100);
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
}
