/*
 * Every member except CanPreviewEditionAsync is keyed by the signed-in Windows user name, and all
 * of them take a required cancellation token. GetMeAsync can carry optional simulated mode and
 * edition keys, and the two Validate methods return a nullable string for such a key.
 * ApplyDevKeyAsync answers with the same identity shape that GetMeAsync returns.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Sign-in identity, roles, dev keys and the simulated mode and edition previews.</summary>
public interface IAuthService
{
    Task<AuthMeDto> GetMeAsync(string windowsAuthUser, CancellationToken ct,
        string? simulatedModeKey = null, string? simulatedEditionKey = null);
    Task<bool> TryBootstrapFirstAdminAsync(string windowsAuthUser, CancellationToken ct);
    Task<List<RoleDto>> GetAvailableRolesAsync(string windowsAuthUser, CancellationToken ct);
    Task SwitchRoleAsync(string windowsAuthUser, int newRoleId, CancellationToken ct);
    Task<DevKeyInfoDto> GetDevKeyInfoAsync(string windowsAuthUser, CancellationToken ct);
    Task<AuthMeDto> ApplyDevKeyAsync(string windowsAuthUser, string key, CancellationToken ct);
    Task<bool> RevokeDevKeyAsync(string windowsAuthUser, string? targetAuthUser, CancellationToken ct);
    Task<string?> ValidateSimulatedModeAsync(string windowsAuthUser, string? modeKey, CancellationToken ct);
    Task<string?> ValidateSimulatedEditionAsync(string windowsAuthUser, string? editionKey, CancellationToken ct);
    Task<bool> CanPreviewEditionAsync(CancellationToken ct);
}
