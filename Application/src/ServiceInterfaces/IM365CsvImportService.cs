/*
 * Staging takes one CSV stream per endpoint name, and status, step labels and domains are read
 * back separately. Processing reports progress through an optional callback of a label and two
 * integers. The token comes before that callback, so the callback must be passed by name or after
 * a token. Applying a domain filter takes a saving user that may be null.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Stages the M365 admin-centre CSV exports and builds the report from them.</summary>
public interface IM365CsvImportService
{
    Task<M365CsvUploadResultDto> StageCsvAsync(string endpoint, Stream csv, string fileName, CancellationToken ct = default);

    Task<M365CsvStatusDto> GetStatusAsync(CancellationToken ct = default);

    Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default);

    Task<M365CsvProcessResultDto> ProcessAsync(CancellationToken ct = default, Action<string, int, int>? onProgress = null);

    Task<M365CsvDomainsDto> GetDomainsAsync(CancellationToken ct = default);

    Task<IReadOnlyList<M365DomainFilterOutcomeDto>> ApplyDomainFilterAsync(
        M365CsvProcessRequestDto request, string? savedBy, CancellationToken ct = default);

    Task<bool> ClearSavedDomainFilterAsync(CancellationToken ct = default);
}
