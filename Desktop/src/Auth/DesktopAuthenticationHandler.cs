/*
 * Authentication handler for the "Desktop" scheme. It succeeds on every request without reading
 * anything from the request. The principal comes from the account the process runs under and
 * carries RoleId "5", the same Administrator id that DesktopAuthService assigns.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace GALLANIX.Desktop.Auth;

/// <summary>
/// Authenticates every request as the local Windows account with the
/// Administrator role.
/// </summary>
public sealed class DesktopAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Desktop";
    public const string AdministratorRoleId = "5";

    public DesktopAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder)
        : base(options, logger, encoder)
    {
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // The name is the process's OS account, not anything the client sent, so every request in
        // this process gets the same identity.
        var user = Environment.UserName;

        var claims = new[]
        {
            new Claim(ClaimTypes.Name, user),
            new Claim("AuthUser",   user),
            new Claim("AuthUserId", user),
            new Claim("RoleId",     AdministratorRoleId),
        };

        // Giving the identity a non-empty authentication type is what makes IsAuthenticated true.
        var identity = new ClaimsIdentity(claims, SchemeName);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }
}
