/*
 * Reads the current site's licences, deletes those matching a site pattern with an int result, and
 * upserts one licence item.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>The site's licences (a_licence).</summary>
public interface ILicenceRepository
{
    Task<LicencesResponseDto> GetCurrentSiteLicencesAsync(CancellationToken ct = default);
    Task<int> DeleteBySitePatternAsync(string sitePattern, CancellationToken ct = default);
    Task UpsertLicenceAsync(LicenceItemDto item, CancellationToken ct = default);
}
