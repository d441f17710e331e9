using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Application.Common.Helper;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

public sealed partial class FileIngestionRepository : IFileIngestionRepository
{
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
}
