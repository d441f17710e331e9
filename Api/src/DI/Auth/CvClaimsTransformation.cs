using System.Security.Claims;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authentication;

namespace DI.Auth;

/// <summary>
/// Turns a signed-in Windows account into the AuthUser, AuthUserId and RoleId claims through
/// IAuthService.GetMeAsync. An account that is not granted yet may become the first admin of an
/// empty site (TryBootstrapFirstAdminAsync); otherwise it keeps role 0, an End User.
/// </summary>
public sealed class CvClaimsTransformation(IAuthService auth) : IClaimsTransformation
{
    public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
    {
        var name = principal.Identity?.Name;
        if (principal.Identity?.IsAuthenticated != true || string.IsNullOrWhiteSpace(name)
            || principal.HasClaim(c => c.Type == "AuthUser"))
            return principal;

        var me = await auth.GetMeAsync(name, CancellationToken.None);
        if (!me.IsGranted && await auth.TryBootstrapFirstAdminAsync(name, CancellationToken.None))
            me = await auth.GetMeAsync(name, CancellationToken.None);

        var identity = new ClaimsIdentity(
        [
            new Claim("AuthUser", me.AuthUser),
            new Claim("AuthUserId", me.AuthUserId),
            new Claim("RoleId", me.RoleId.ToString()),
        ]);
        var result = principal.Clone();
        result.AddIdentity(identity);
        return result;
    }
}
