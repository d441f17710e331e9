using Application.AppGroups;
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IAppGroupRepository
{
    Task<AppGroupLicencesDto> GetLicencesAsync(int appGroupId, CancellationToken ct = default);
    Task DeleteLicenceAsync(int licenceId, CancellationToken ct = default);
    Task<AppGroupAutoMapDto> GetAutoMapAsync(int appGroupId, CancellationToken ct = default);
    /// <summary>Null when the criterion was added (or was already there); otherwise why it was refused.</summary>
    Task<string?> AddCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default);
    Task<AppGroupCriteriaPreviewDto> PreviewCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default);
    Task DeleteCriteriaAsync(int criteriaId, CancellationToken ct = default);
    Task SetCurrentApplicationAsync(int appGroupId, string? applicationId, bool fixedFlag, CancellationToken ct = default);
    Task<AppGroupCommitResultDto> CommitMappingAsync(int appGroupId, AppGroupCommitRequest req, CancellationToken ct = default);
    Task<AppGroupMatchingAppsDto> GetMatchingAppsAsync(int appGroupId, int page, int pageSize, string sort, CancellationToken ct = default);
    /// <summary>Null for a blank id or one not in the catalogue.</summary>
    Task<AppGroupFromApplicationStartDto?> GetFromApplicationStartAsync(string applicationId, CancellationToken ct = default);
    Task<AppGroupFromApplicationPreviewDto> PreviewFromApplicationAsync(AppGroupFromApplicationRequest req, CancellationToken ct = default);
    Task<AppGroupFromApplicationResultDto> CreateFromApplicationAsync(AppGroupFromApplicationRequest req, CancellationToken ct = default);
    Task<AppGroupOrphanRefreshEvents> GetOrphanRefreshEventsAsync(CancellationToken ct = default);
    /// <summary>Runs cv_risk_refresh_appgroup for the group and returns its summary ("" for none).</summary>
    Task<string> RefreshRiskAsync(int appGroupId, CancellationToken ct = default);
}
