/*
 * Exposes asset queries and one collection update as a thin service. Each method passes its
 * arguments unchanged to the asset repository on the unit of work and returns that repository's
 * task without awaiting it. Null asset ids, role ids and development-mode flags reach the
 * repository exactly as callers pass them.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;

namespace Service
{
    public class AssetService : IAssetService
    {
        private readonly ICVUnitOfWork _uow;

        public AssetService(ICVUnitOfWork uow) => _uow = uow;

        public Task<List<AssetAsIsItemDto>> GetAsIsAsync(string? assetId) =>
            _uow.Asset.GetAsIsAsync(assetId);

        public Task<List<AssetAppVulnerabilityDto>> GetAsIsVulnerabilitiesAsync(string? assetId) =>
            _uow.Asset.GetAsIsVulnerabilitiesAsync(assetId);

        public Task<AssetApplicationsDto> GetApplicationsAsync(string? assetId, int roleId) =>
            _uow.Asset.GetApplicationsAsync(assetId, roleId);

        public Task<AssetAccessLogDto> GetAccessLogAsync(string? assetId) =>
            _uow.Asset.GetAccessLogAsync(assetId);

        public Task<AssetCollectionsDto> GetCollectionsAsync(string? assetId, string? itemRef, int roleId, bool devMode) =>
            _uow.Asset.GetCollectionsAsync(assetId, itemRef, roleId, devMode);

        /// <summary>
        /// The repository's task is returned directly, so a caller must await it to see the update
        /// finish or fail.
        /// </summary>
        public Task UpdateCollectionsAsync(string? assetId, AssetCollectionUpdateRequest req, bool devMode) =>
            _uow.Asset.UpdateCollectionsAsync(assetId, req, devMode);

        public Task<AssetModelSpecDto?> GetModelSpecAsync(string? assetId) =>
            _uow.Asset.GetModelSpecAsync(assetId);
    }
}
