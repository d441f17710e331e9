using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Users' saved places.</summary>
public interface IBookmarksRepository
{
    /// <summary>The user's bookmarks, newest first, at most <paramref name="top"/>.</summary>
    Task<List<BookmarkDto>> GetAllAsync(string user, int top, CancellationToken ct = default);
    Task<int> CountAsync(string user, CancellationToken ct = default);
    /// <summary>Deletes the bookmark when it is the user's.</summary>
    Task DeleteAsync(string user, int id, CancellationToken ct = default);
    /// <summary>Returns the new bookmark's id.</summary>
    Task<int> CreateAsync(string user, string title, string url, bool marker, CancellationToken ct = default);
    /// <summary>Null when there is no such bookmark of the user's.</summary>
    Task<BookmarkDto?> GetAsync(string user, int id, CancellationToken ct = default);
}
