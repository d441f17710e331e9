using Application.ServiceInterfaces;

namespace DI.Auth;

/// <summary>The capabilities of each edition and add-on, from the settings
/// <c>Capabilities:Tiers:{tier}</c> and <c>Capabilities:Addons:{addon}</c> (lists of names).</summary>
public sealed class ConfigCapabilityManifest(IConfiguration cfg) : ICapabilityManifest
{
    public IReadOnlyCollection<string> ForTier(string tier) => Read("Tiers", tier);
    public IReadOnlyCollection<string> ForAddon(string addon) => Read("Addons", addon);

    private string[] Read(string kind, string key)
        => cfg.GetSection($"Capabilities:{kind}:{key}").Get<string[]>() ?? [];
}
