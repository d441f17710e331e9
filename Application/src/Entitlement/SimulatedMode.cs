using System.Collections.Generic;

namespace Application.Entitlement;

/// <summary>A developer tool: view and exercise the app as another edition, without changing
/// anything that is stored.</summary>
public sealed record SimulatedMode(string Key, string Label, string Tier, IReadOnlyList<string> Addons)
{
    /// <summary>
    /// Find matches on Key, not Label. Server's key is "multiuser", the same value as
    /// ServerPlan.Tier.
    /// </summary>
    public static readonly IReadOnlyList<SimulatedMode> All = new[]
    {
        new SimulatedMode("community", "Community", "community", Array.Empty<string>()),
        new SimulatedMode("professional", "Professional", "professional", Array.Empty<string>()),
        new SimulatedMode("multiuser", "Server", "multiuser", Array.Empty<string>()),
    };

    // The retired "proplus" key still finds Professional.
    static readonly IReadOnlyDictionary<string, string> RetiredKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { ["proplus"] = "professional" };

    /// <summary>The mode a key names, or null when there is no such mode.</summary>
    public static SimulatedMode? Find(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        string k = key.Trim();
        // The retired key is mapped before lookup. The lookup trims and ignores case, and an
        // unknown key gives null.
        if (RetiredKeys.TryGetValue(k, out var current)) k = current;
        return All.FirstOrDefault(m => string.Equals(m.Key, k, StringComparison.OrdinalIgnoreCase));
    }
}
