namespace Application.RepositoryInterfaces;

/// <summary>The menu a user sees.</summary>
public interface IMenuRepository
{
    /// <summary>Pins a page to a user's menu, or unpins it.</summary>
    Task SetPagePinAsync(string authUserId, string name, string url, bool pinned, CancellationToken ct = default);
}
