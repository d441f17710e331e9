/*
 * Lists the stored documents, each with an optional time, and replaces one document's rows either
 * from fix DTOs or in bulk from a gzip package, given its columns, expected row count and document
 * ids. HasRowsAsync tests for any data, and EnsureIndexesAsync prepares the indexes.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>MSRC fixed-revision data in ref_msrc_fix.</summary>
public interface IMsrcRepository
{
    Task<IReadOnlyDictionary<string, DateTime?>> GetStoredDocumentsAsync(CancellationToken ct = default);
    Task<int> ReplaceDocumentAsync(string documentId, DateTime? documentReleaseUtc, DateTime? documentPublishedUtc,
        IReadOnlyCollection<MsrcFixDto> rows, CancellationToken ct = default);
    Task<long> ReplaceDocumentsFromPackageAsync(string gzPath, IReadOnlyList<string> columns, long expectedRows,
        IReadOnlyCollection<string> documentIds, CancellationToken ct = default);
    Task<bool> HasRowsAsync(CancellationToken ct = default);
    Task EnsureIndexesAsync(CancellationToken ct = default);
}
