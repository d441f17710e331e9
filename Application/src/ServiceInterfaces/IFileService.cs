using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>The Files page: file loads, their history and the mapped-upload steps.</summary>
public interface IFileService
{
    Task<IReadOnlyList<FileStoreItemDto>> ListFilesAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<UploadErrorDto>> GetErrorsAsync(int take, CancellationToken ct = default);
    Task<IReadOnlyList<UploadTargetOptionDto>> GetUploadTargetsAsync(CancellationToken ct = default);

    Task<FileIngestResultDto> IngestAsync(string fileName, Stream content, long length, bool fireEvent,
        string origin, string userId, CancellationToken ct = default);

    Task<FileParseResponseDto> ParseForMappingAsync(string sourceTable, Stream content, string fileName, long length,
        CancellationToken ct = default);

    Task<DataUploadValueCheckResponseDto> CheckValuesForMappingAsync(string sourceTable, Stream content, string fileName,
        long length, List<DataUploadMappingEntryDto> mappings, CancellationToken ct = default, ImportRowFilterDto? rowFilter = null);

    Task<ImportFilterValuesResponseDto> FilterValuesAsync(string sourceTable, Stream content, string fileName, long length,
        CancellationToken ct = default);

    Task<bool> ClearSavedFilterAsync(string sourceTable, CancellationToken ct = default);

    /// <summary>
    /// Mapped load. <paramref name="clientRunId"/> names the tracked run; <paramref name="productKey"/> is
    /// recorded as the FileStore source key.
    /// </summary>
    Task<FileIngestResultDto> IngestMappedAsync(string fileName, Stream content, long length, string sourceTable,
        List<DataUploadMappingEntryDto> mappings, bool fireEvent, string origin, string userId, string? clientRunId,
        int? knownTotalRows, CancellationToken ct = default, string? productKey = null, MappedIngestOptionsDto? options = null);

    Task<FileIngestResultDto> ReprocessAsync(int id, string origin, string userId, CancellationToken ct = default);

    /// <summary>The archived original of a FileStore row, or null when none is found.</summary>
    Task<(string FullPath, string FileName)?> ResolveOriginalFileAsync(int id, CancellationToken ct = default);

    Task<bool> DeleteFileAsync(int id, bool dropTable, CancellationToken ct = default);
}
