// STAND-IN for Windows (Negotiate) sign-in, which is not rebuilt here. It signs a request in as the
// Windows account named in the X-Windows-User header, or in the setting WindowsSignIn:User when the
// header is absent, and gives the account's name alone; with neither it signs nobody in. The roles and
// the AuthUser/AuthUserId/RoleId claims come from the project's own code (IAuthService), not from here.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Stubs.WindowsSignIn;

public sealed class WindowsSignInStandIn : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "Negotiate";
    public const string HeaderName = "X-Windows-User";
    public const string SettingName = "WindowsSignIn:User";

    private readonly IConfiguration _cfg;

    public WindowsSignInStandIn(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger,
        UrlEncoder encoder, IConfiguration cfg) : base(options, logger, encoder) => _cfg = cfg;

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var name = Request.Headers[HeaderName].ToString();
        if (string.IsNullOrWhiteSpace(name)) name = _cfg[SettingName] ?? "";
        if (string.IsNullOrWhiteSpace(name)) return Task.FromResult(AuthenticateResult.NoResult());
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name.Trim()) }, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(
            new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}
