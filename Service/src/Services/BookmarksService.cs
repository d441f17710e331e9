/*
 * Hands every bookmark call to the unit of work's bookmarks repository with the caller's user
 * name. Plain bookmarks and markers are both rows there, told apart by the marker flag.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;

namespace Service.Services;

/// <summary>A user's saved places, through the unit of work's bookmarks; every call is bound to the user.</summary>
public sealed class BookmarksService : IBookmarksService
{
    private readonly ICVUnitOfWork _uow;

    public BookmarksService(ICVUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// Two queries run in turn; Total counts all of the user's bookmarks while Items is capped by
    /// top, so Total can exceed the number of items.
    /// </summary>
    public async Task<BookmarksResponseDto> GetAllAsync(string user, int top, CancellationToken ct = default)
        => new()
        {
            Items = await _uow.Bookmarks.GetAllAsync(user, top, ct),
            Total = await _uow.Bookmarks.CountAsync(user, ct),
        };

    public Task DeleteAsync(string user, int id, CancellationToken ct = default)
        => _uow.Bookmarks.DeleteAsync(user, id, ct);

    /// <summary>
    /// A null title or url is stored as an empty string, with the marker flag off.
    /// </summary>
    public Task<int> CreateAsync(string user, CreateBookmarkRequest req, CancellationToken ct = default)
        => _uow.Bookmarks.CreateAsync(user, req.Title ?? "", req.Url ?? "", false, ct);

    /// <summary>
    /// An id owned by another user yields null, because the repository filters by user; no
    /// cancellation token is passed down.
    /// </summary>
    public async Task<object?> GetLaunchAsync(int id, string user)
        => await _uow.Bookmarks.GetAsync(user, id) is { } b
            ? new BookmarkLaunchDto { Id = b.Id, Title = b.Title, Url = b.Url }
            : null;

    /// <summary>A marker left blank is titled by when it was made.</summary>
    public async Task<CreateMarkerResponse> CreateMarkerAsync(string user, CreateMarkerRequest req, CancellationToken ct = default)
    {
        // The default title uses the server's local time as year-month-day hour:minute; a given
        // title is trimmed.
        var title = string.IsNullOrWhiteSpace(req.Title) ? $"Marker {DateTime.Now:yyyy-MM-dd HH:mm}" : req.Title.Trim();
        var id = await _uow.Bookmarks.CreateAsync(user, title, req.Url ?? "", true, ct);
        return new CreateMarkerResponse { Id = id, Title = title };
    }
}
