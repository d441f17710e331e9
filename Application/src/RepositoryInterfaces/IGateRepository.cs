/*
 * Configs are read per mode and role slug, and the editor's matrix is read per mode and saved
 * whole. GetVersionAsync and SaveMatrixAsync both return a long.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Gate configuration: per-role visibility, requirements and the editor's matrix.</summary>
public interface IGateRepository
{
    Task<IReadOnlyList<GateConfigRow>> GetConfigsAsync(string mode, string roleSlug, CancellationToken ct = default);
    Task<long> GetVersionAsync(CancellationToken ct = default);
    Task<GateAdminMatrixDto> GetMatrixAsync(string mode, CancellationToken ct = default);
    Task<long> SaveMatrixAsync(GateAdminSaveRequest req, CancellationToken ct = default);
}
