using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>The settings page: OS refresh target, dashboard copies and new collection classes.</summary>
public interface ISettingsRepository
{
    Task<TargetOsSettingsDto> GetTargetOsAsync(CancellationToken ct = default);
    Task SetTargetOsAsync(int? osId, CancellationToken ct = default);
    Task<List<SettingsDashboardDto>> GetDashboardsAsync(CancellationToken ct = default);
    /// <summary>Null when the source dashboard does not exist.</summary>
    Task<DashboardDuplicateResultDto?> DuplicateDashboardAsync(int sourceId, DashboardDuplicateRequest req, CancellationToken ct = default);
    Task<ClassCreateResultDto> CreateClassAsync(ClassCreateRequest req, CancellationToken ct = default);
}
