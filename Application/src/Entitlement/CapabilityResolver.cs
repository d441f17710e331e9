using Application.Access;
using Application.ServiceInterfaces;

namespace Application.Entitlement;

/// <summary>
/// The capabilities an edition and its add-ons give.
/// </summary>
public static class CapabilityResolver
{
    /// <summary>
    /// Every capability of the edition and of each edition ranked below it, plus those of each
    /// add-on; distinct (ignoring case) and sorted.
    /// </summary>
    public static IReadOnlyList<string> Resolve(string? tier, IEnumerable<string>? addons, ICapabilityManifest manifest)
    {
        var rank = RoleBanding.TierRank(tier);
        var caps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in new[] { RoleBanding.Community, RoleBanding.Professional, RoleBanding.MultiUser })
            if (RoleBanding.TierRank(t) <= rank)
                caps.UnionWith(manifest.ForTier(t));
        foreach (var addon in addons ?? [])
            if (!string.IsNullOrWhiteSpace(addon))
                caps.UnionWith(manifest.ForAddon(addon.Trim().ToLowerInvariant()));
        return caps.Order(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
