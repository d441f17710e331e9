using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>The licensing-name table and the rename carry-over into o365_products.</summary>
public interface IM365LicensingRepository
{
    Task<M365LicensingRefreshSummary> ReplaceLicensingNamesAsync(IReadOnlyCollection<M365LicensingRow> rows, CancellationToken ct = default);
}
