using System.Collections.Concurrent;

namespace Persistence;

/// <summary> A clipboard source taken from a view: the item type, the SQL that lists the items, and their count. </summary>
public sealed record ViewClipboardSource(
    string ItemType,
    string ItemsSql,
    int    Count);

/// <summary>
/// Holds the latest ViewClipboardSource per user, matched case-insensitively.
/// Last writer wins per user; Set returns the source it replaced.
/// </summary>
public sealed class ViewClipboardSources
{
    private readonly ConcurrentDictionary<string, ViewClipboardSource> _byUser =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null the first time a user stores a source.
    /// </summary>
    public ViewClipboardSource? Set(string? authUser, ViewClipboardSource source)
    {
        ViewClipboardSource? previous = null;
        // A null user maps to the empty key, so all such callers share one slot.
        _byUser.AddOrUpdate(authUser ?? "", source,
            (_, old) => { previous = old; return source; });
        return previous;
    }

    public ViewClipboardSource? Get(string? authUser)
        => _byUser.TryGetValue(authUser ?? "", out var s) ? s : null;
}
