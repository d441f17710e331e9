using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IBookmarksService
{
    Task<BookmarksResponseDto> GetAllAsync(string user, int top, CancellationToken ct = default);
    Task DeleteAsync(string user, int id, CancellationToken ct = default);
    /// <summary>Returns the new bookmark's id.</summary>
    Task<int> CreateAsync(string user, CreateBookmarkRequest req, CancellationToken ct = default);
    /// <summary>Null when the bookmark is not found (404).</summary>
    Task<object?> GetLaunchAsync(int id, string user);
    Task<CreateMarkerResponse> CreateMarkerAsync(string user, CreateMarkerRequest req, CancellationToken ct = default);
}
