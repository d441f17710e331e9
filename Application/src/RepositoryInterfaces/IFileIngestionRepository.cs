using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>File loads into staging tables, their FileStore log and the upload helpers around them.</summary>
public interface IFileIngestionRepository
{
    Task<IReadOnlyList<FileStoreItemDto>> ListFilesAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<UploadErrorDto>> GetErrorsAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<UploadTargetOptionDto>> GetUploadTargetsAsync(CancellationToken ct = default);

    /// <summary>Raw CSV load into <c>TMP_&lt;file stem&gt;</c>, logged in FileStore.</summary>
    Task<FileIngestResultDto> IngestAsync(string fileName, Stream content, long length, CancellationToken ct = default);

    /// <summary>A file loaded into its known source table under the table's upload columns, logged in FileStore.</summary>
    Task<FileIngestResultDto> IngestAsync(Stream content, string fileName, string sourceTable, long length, bool append,
        string? existingBatchId, int? uploadedBy, CancellationToken ct);

    Task<FileParseResponseDto> ParseAsync(Stream? content, string? fileName, string? sourceTable, long length, CancellationToken ct);

    Task<DataUploadValueCheckResponseDto> CheckUploadValuesAsync(Stream content, long length, string sourceTable, string fileName,
        List<DataUploadMappingEntryDto> mappings, ImportRowFilterDto rowFilter, CancellationToken ct);

    Task<ImportFilterValuesResponseDto> GetImportFilterValuesAsync(string fileName, Stream content, long length, string sourceTable,
        CancellationToken ct = default);

    /// <summary>Mapped load into a TMP_ staging table; <paramref name="onProgress"/> gets (label, done, total).</summary>
    Task<FileIngestResultDto> IngestMappedFileAsync(Stream content, long length, string fileName, string sourceTable,
        List<DataUploadMappingEntryDto?> mappings, MappedIngestOptionsDto? options, string? sourceKey, CancellationToken ct,
        Action<string, int, int?>? onProgress = null);

    Task<bool> ClearSavedFilterAsync(string sourceTable, CancellationToken ct = default);
    Task<bool> DeleteFileAsync(int id, bool dropTable, CancellationToken ct = default);

    /// <summary>The staging table a FileStore row loaded (for re-processing).</summary>
    Task<string> GetFileStoreTableAsync(int id, CancellationToken ct = default);

    /// <summary>The archived original of a FileStore row: (its file name, its full path), or null.</summary>
    Task<(string baseName, string filepath)?> GetDecompressionFileInfoAsync(int id, CancellationToken ct = default);

    /// <summary>Sticky alert to a user; a no-op without a user or the alert function.</summary>
    Task PostAlertAsync(string userId, string title, string message, CancellationToken ct = default);
}
