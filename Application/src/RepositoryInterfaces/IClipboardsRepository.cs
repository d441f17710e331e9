using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Clipboards: the collections of the _ClipBoards class, each owned by one user, and their items.</summary>
public interface IClipboardsRepository
{
    /// <summary>Whether the collection is one of the user's clipboards.</summary>
    Task<bool> IsUsersAsync(int id, string user, CancellationToken ct = default);
    /// <summary>The user's clipboards with their counts, by name.</summary>
    Task<List<ClipboardDto>> GetMineAsync(string user, CancellationToken ct = default);
    /// <summary>Every other user's clipboards with their counts, by owner and name.</summary>
    Task<List<ClipboardDto>> GetOthersAsync(string user, CancellationToken ct = default);
    Task<int> CountAsync(int id, CancellationToken ct = default);
    /// <summary>The item ids, in order.</summary>
    Task<List<string>> GetIdsAsync(int id, CancellationToken ct = default);
    /// <summary>Returns how many items were deleted.</summary>
    Task<int> ClearAsync(int id, CancellationToken ct = default);
    /// <summary>Returns how many of the items were removed.</summary>
    Task<int> RemoveAsync(int id, IReadOnlyCollection<string> itemIds, CancellationToken ct = default);
    /// <summary>Adds the source's items that the target lacks; returns how many.</summary>
    Task<int> MergeAsync(int sourceId, int targetId, CancellationToken ct = default);
    /// <summary>The item type and count of the user's last view, or null when there is none.</summary>
    (string ItemType, int Count)? LastView(string user);
    /// <summary>Adds the items of the user's last view that the clipboard lacks; returns how many.</summary>
    Task<int> ImportLastViewAsync(int id, string user, CancellationToken ct = default);
}
