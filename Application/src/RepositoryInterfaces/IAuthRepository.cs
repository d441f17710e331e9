/*
 * Methods that name an account are keyed by the Windows sign-in name. Role switching is given the
 * caller's current maximum role and whether the caller is an actor, rather than reading them
 * itself. A dev key is written as a base64 payload and signature with its end time as text, and a
 * nonce claim records the user, the site and the issue time.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Sign-in, role, licence and per-user dev-key state.</summary>
public interface IAuthRepository
{
    Task<AuthMeDto> GetMeAsync(string windowsAuthUser, string devKeyPublicKeyPem, CancellationToken ct);
    Task<bool> TryBootstrapFirstAdminAsync(string windowsAuthUser, CancellationToken ct);
    Task<List<RoleDto>> GetAvailableRolesAsync(int roleMax, CancellationToken ct);
    Task SwitchRoleAsync(string windowsAuthUser, int newRoleId, int currentRoleMax, bool isActor, CancellationToken ct);
    Task<bool> IsMasterSiteAsync(CancellationToken ct);
    Task<DevKeyInfoDto> GetDevKeyInfoAsync(string windowsAuthUser, CancellationToken ct);
    Task WriteDevKeyAsync(string windowsAuthUser, string issuedBy,
        int? ttlHours, string endsUtc, string payloadB64, string sigB64, CancellationToken ct);
    Task<bool> TryClaimDevKeyNonceAsync(string nonce, string authUser,
        string siteRef, string issuedUtc, CancellationToken ct);
    Task<bool> RevokeDevKeyAsync(string windowsAuthUser, CancellationToken ct);
}
