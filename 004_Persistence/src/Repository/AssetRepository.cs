using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class AssetRepository : IAssetRepository
{
    public Task<List<AssetAsIsItemDto>> GetAsIsAsync(string? assetId) => throw new NotImplementedException();
    public Task<List<AssetAppVulnerabilityDto>> GetAsIsVulnerabilitiesAsync(string? assetId) => throw new NotImplementedException();
    public Task<AssetApplicationsDto> GetApplicationsAsync(string? assetId, int roleId) => throw new NotImplementedException();
    public Task<AssetAccessLogDto> GetAccessLogAsync(string? assetId) => throw new NotImplementedException();
    public Task<AssetCollectionsDto> GetCollectionsAsync(string? assetId, string? itemRef, int roleId, bool devMode) => throw new NotImplementedException();
    public Task UpdateCollectionsAsync(string? assetId, AssetCollectionUpdateRequest req, bool devMode) => throw new NotImplementedException();
    public Task<AssetModelSpecDto?> GetModelSpecAsync(string? assetId) => throw new NotImplementedException();
}
