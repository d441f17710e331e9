using GALLANIX.Desktop.Identity;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.Desktop.Reference;

/// <summary>
/// Where the hub is and the token it will take, for the CVE feed and for nothing else.
///
/// The hub is the first one configured of CveSync, SiteRegistration and Updates; the token
/// is the configured CveSync token or, failing that, this install's standing site token.
/// </summary>
public sealed class DesktopCveFeedCredentials : Application.ServiceInterfaces.ICveFeedCredentials
{
    private readonly IDesktopInstallIdentity _identity;
    private readonly IConfiguration _cfg;

    public DesktopCveFeedCredentials(IDesktopInstallIdentity identity, IConfiguration cfg)
    {
        _identity = identity;
        _cfg = cfg;
    }

    public string HubUrl =>
        (FirstNonEmpty(
             _cfg["CveSync:HubUrl"],
             _cfg["SiteRegistration:HubUrl"],
             _cfg["Updates:HubUrl"]) ?? "").TrimEnd('/');

    /// <summary>
    /// Always a string. It is empty when neither the configured token nor the stored site token has
    /// a value.
    /// </summary>
    public string Token =>
        FirstNonEmpty(
            _cfg["CveSync:Token"],
            _identity.GetSiteToken()) ?? "";

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
