using System;
using System.Collections.Generic;
using System.Linq;

namespace Application.Edition;

/// <summary>
/// A kind of installation the setup screen may be asked to behave as.
/// </summary>
/// <param name="Key">The value the setup control carries.</param>
/// <param name="Label">What the screen names it.</param>
/// <param name="IsSingleUser">Whether the kind is single-user.</param>
public sealed record SimulatedEdition(string Key, string Label, bool IsSingleUser)
{
    /// <summary>The choices, in the order the screen offers them.</summary>
    public static readonly IReadOnlyList<SimulatedEdition> All =
    [
        new("desktop", "Desktop (single-user)", IsSingleUser: true),
        new("server", "Server (multi-user)", IsSingleUser: false),
    ];

    /// <summary>The choice a key names, or null when it names none.</summary>
    public static SimulatedEdition? Find(string? key)
    {
        // A blank key gives null. Otherwise the key is trimmed and case is ignored, so " Server "
        // finds the server entry.
        return string.IsNullOrWhiteSpace(key)
            ? null
            : All.FirstOrDefault(e => string.Equals(e.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
