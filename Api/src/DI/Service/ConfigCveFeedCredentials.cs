using Application.ServiceInterfaces;
using Microsoft.Extensions.Configuration;

namespace DI.Service;

/// <summary>
/// CVE feed credentials sourced from configuration — the upstream-hub URL and an auth
/// token. Falls back from the CveSync settings to the ReleaseAgent settings and then to
/// the site-registration hub URL and bootstrap secret.
/// </summary>
public sealed class ConfigCveFeedCredentials(IConfiguration cfg) : ICveFeedCredentials {
    /// <summary>
    /// Whitespace-only values are skipped like empty ones, and all trailing slashes are trimmed, so
    /// "hub//" becomes "hub".
    /// </summary>
    public string HubUrl => (FirstNonEmpty(
        cfg["CveSync:HubUrl"], cfg["ReleaseAgent:HubUrl"], cfg["SiteRegistration:HubUrl"]) ?? "")
        .TrimEnd('/');

    /// <summary>
    /// This returns an empty string, never null, when no source is set.
    /// </summary>
    public string Token => FirstNonEmpty(
        cfg["CveSync:Token"], cfg["ReleaseAgent:Token"], cfg["SiteRegistration:BootstrapSecret"]) ?? "";

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
}
