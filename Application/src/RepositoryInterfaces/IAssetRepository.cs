/*
 * Reads one asset's as-is items, their vulnerabilities, applications, access log, collections and
 * model spec, and updates its collections. Role id and dev mode come from the caller as arguments,
 * and every method takes a nullable assetId.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IAssetRepository
{
    Task<List<AssetAsIsItemDto>> GetAsIsAsync(string? assetId);
    Task<List<AssetAppVulnerabilityDto>> GetAsIsVulnerabilitiesAsync(string? assetId);
    Task<AssetApplicationsDto> GetApplicationsAsync(string? assetId, int roleId);
    Task<AssetAccessLogDto> GetAccessLogAsync(string? assetId);
    Task<AssetCollectionsDto> GetCollectionsAsync(string? assetId, string? itemRef, int roleId, bool devMode);
    Task UpdateCollectionsAsync(string? assetId, AssetCollectionUpdateRequest req, bool devMode);
    Task<AssetModelSpecDto?> GetModelSpecAsync(string? assetId);
}
