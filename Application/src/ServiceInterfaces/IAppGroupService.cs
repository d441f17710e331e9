/*
 * Runs the app group operations behind the licence and auto-map screens and the
 * create-from-application flow. Each preview method takes the same request type as its writing
 * counterpart, AddCriteriaAsync or CreateFromApplicationAsync, so a caller can show counts and
 * errors before anything is written. Criteria are deleted by id, the current application is set
 * together with a fixed flag, and CommitMappingAsync applies the mapping and reports the result.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IAppGroupService
{
    Task<AppGroupLicencesDto> GetLicencesAsync(int appGroupId, CancellationToken ct = default);
    Task DeleteLicenceAsync(int licenceId, CancellationToken ct = default);
    Task<AppGroupAutoMapDto> GetAutoMapAsync(int appGroupId, CancellationToken ct = default);
    /// <summary>Null when the criterion was added; otherwise why it was refused.</summary>
    Task<string?> AddCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default);
    Task<AppGroupCriteriaPreviewDto> PreviewCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default);
    Task DeleteCriteriaAsync(int criteriaId, CancellationToken ct = default);
    Task SetCurrentApplicationAsync(int appGroupId, string applicationId, bool fixedFlag, CancellationToken ct = default);
    Task<AppGroupCommitResultDto> CommitMappingAsync(int appGroupId, AppGroupCommitRequest req, CancellationToken ct = default);
    /// <summary>
    /// sort is a plain string that is passed through; page and pageSize select one page of the
    /// matches.
    /// </summary>
    Task<AppGroupMatchingAppsDto> GetMatchingAppsAsync(int appGroupId, int page, int pageSize, string sort, CancellationToken ct = default);
    /// <summary>Null when the application is not in the catalogue.</summary>
    Task<AppGroupFromApplicationStartDto?> GetFromApplicationStartAsync(string applicationId, CancellationToken ct = default);
    Task<AppGroupFromApplicationPreviewDto> PreviewFromApplicationAsync(AppGroupFromApplicationRequest req, CancellationToken ct = default);
    /// <summary>Error is "" on success, else the reason nothing was created.</summary>
    Task<AppGroupFromApplicationResultDto> CreateFromApplicationAsync(AppGroupFromApplicationRequest req, string author, CancellationToken ct = default);
}
