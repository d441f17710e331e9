/*
 * Exclusions and actions are recorded per cref and item with a reason and the acting user, each
 * returning a long id; UnsuppressAsync and UnactionAsync also take a long id. Rate overrides are
 * read, set or cleared per cref, each returning a nullable value.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Exposure Triage and Exposure Report: exclusions, actions, the report and rate overrides.</summary>
public interface IExposureRepository
{
    Task<long> ExcludeAsync(string cref, string itemId, string reason, string authUser, CancellationToken ct);
    Task<long> ActionAsync(string cref, string itemId, string reason, string authUser, CancellationToken ct);
    Task<ExposureReportDto> GetReportAsync(string category, CancellationToken ct);
    Task<IReadOnlyList<ExposureEntryDto>> GetSuppressionsAsync(CancellationToken ct);
    Task<IReadOnlyList<ExposureEntryDto>> GetActionsAsync(CancellationToken ct);
    Task UnsuppressAsync(long id, CancellationToken ct);
    Task UnactionAsync(long id, CancellationToken ct);
    Task<ExposureValueDto?> GetValueAsync(string cref, CancellationToken ct);
    Task<ExposureValueDto?> SetValueAsync(string cref, decimal value, string? authUser, CancellationToken ct);
    Task<ExposureValueDto?> ClearValueAsync(string cref, CancellationToken ct);
}
