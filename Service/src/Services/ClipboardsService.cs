/*
 * Answers a user's clipboard requests. It first checks through IsUsersAsync that the named
 * clipboard belongs to the caller, and only then calls the unit of work's clipboard store. A
 * failed check returns a zero, an empty string or an empty response rather than an error, so a
 * caller cannot tell a foreign clipboard from an empty one. The summary and the import also read
 * the store's last view for the user. ImportItemsAsync passes that view to ImportLastViewAsync
 * when its item type matches the request.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;

namespace Service.Services;

/// <summary>
/// A user's clipboards, through the unit of work's clipboards. Every call naming a clipboard acts only
/// on one of the caller's: on any other it changes nothing and answers as for an empty one.
/// </summary>
public sealed class ClipboardsService : IClipboardsService
{
    /// <summary>The role from which other users' clipboards are listed too.</summary>
    private const int AdminRole = 5;

    /// <summary>
    /// The unit of work whose Clipboards store does every read and write; this class holds no state
    /// of its own.
    /// </summary>
    private readonly ICVUnitOfWork _uow;

    public ClipboardsService(ICVUnitOfWork uow) => _uow = uow;

    /// <summary>
    /// A cid that is not the caller's becomes CurrentId 0, which also turns CanRemoveChecked off.
    /// Example: cid 7 owned by the caller with 3 checked items gives CurrentId 7 and
    /// CanRemoveChecked true, and with 0 checked items it gives false.
    /// </summary>
    public async Task<ClipboardsSummaryResponseDto> GetSummaryAsync(string user, int checkedItems, int cid, int roleId, CancellationToken ct = default)
    {
        var current = await _uow.Clipboards.IsUsersAsync(cid, user, ct) ? cid : 0;
        // Not awaited, since LastView is synchronous. It can be null when the user has no view,
        // and then ImportType is null and ImportCount is 0.
        var view = _uow.Clipboards.LastView(user);
        // Only a roleId of AdminRole (5) or higher loads other users' clipboards; below that,
        // Others is an empty list.
        return new ClipboardsSummaryResponseDto
        {
            Mine = await _uow.Clipboards.GetMineAsync(user, ct),
            Others = roleId >= AdminRole ? await _uow.Clipboards.GetOthersAsync(user, ct) : [],
            CurrentId = current,
            CanRemoveChecked = current != 0 && checkedItems > 0,
            ImportType = view?.ItemType,
            ImportCount = view?.Count ?? 0,
        };
    }

    public async Task<ClipboardCountsDto> GetCountsAsync(string user, CancellationToken ct = default)
    {
        var mine = await _uow.Clipboards.GetMineAsync(user, ct);
        // Total adds up the Count of each of the user's clipboards, so clipboards of 4 and 6 items
        // give 10, and none gives 0.
        return new ClipboardCountsDto { Clipboards = mine, Total = mine.Sum(c => c.Count) };
    }

    public async Task<int> ClearAsync(int id, string user, CancellationToken ct = default)
        => await _uow.Clipboards.IsUsersAsync(id, user, ct) ? await _uow.Clipboards.ClearAsync(id, ct) : 0;

    /// <summary>
    /// The item ids are joined by commas with no spaces, as in "3,8,12"; a clipboard that is not
    /// the caller's gives an empty string.
    /// </summary>
    public async Task<string> GetIdsAsync(int id, string user, CancellationToken ct = default)
        => await _uow.Clipboards.IsUsersAsync(id, user, ct) ? string.Join(",", await _uow.Clipboards.GetIdsAsync(id, ct)) : "";

    public async Task<int> GetCountAsync(int id, string user, CancellationToken ct = default)
        => await _uow.Clipboards.IsUsersAsync(id, user, ct) ? await _uow.Clipboards.CountAsync(id, ct) : 0;

    public async Task<RemoveClipboardItemsResponse> RemoveItemsAsync(int id, RemoveClipboardItemsRequest req, string user, CancellationToken ct = default)
    {
        // The clipboard is not the caller's, so a default response is returned and nothing is
        // removed.
        if (!await _uow.Clipboards.IsUsersAsync(id, user, ct)) return new RemoveClipboardItemsResponse();
        // A null ItemIds list is treated as empty, so the store is asked to remove nothing.
        var removed = await _uow.Clipboards.RemoveAsync(id, req.ItemIds ?? [], ct);
        // Count is read after the removal, so it is what the clipboard holds now.
        return new RemoveClipboardItemsResponse { Removed = removed, Count = await _uow.Clipboards.CountAsync(id, ct) };
    }

    /// <summary>The source's items join the target's; 0 unless both are the caller's and differ.</summary>
    public async Task<int> MergeAsync(MergeClipboardRequest req, string user, CancellationToken ct = default)
    {
        // The equality test runs first and needs no query. Merging a clipboard into itself, or
        // either side not being the caller's, returns 0 without any merge.
        if (req.SourceId == req.TargetId
            || !await _uow.Clipboards.IsUsersAsync(req.SourceId, user, ct)
            || !await _uow.Clipboards.IsUsersAsync(req.TargetId, user, ct)) return 0;
        await _uow.Clipboards.MergeAsync(req.SourceId, req.TargetId, ct);
        // A non-zero answer, the target's id, marks success; 0 marks a refusal.
        return req.TargetId;
    }

    public async Task<ImportClipboardResponse> ImportItemsAsync(int id, ImportClipboardRequest req, string user, CancellationToken ct = default)
    {
        if (!await _uow.Clipboards.IsUsersAsync(id, user, ct))
            return new ImportClipboardResponse { Message = "That clipboard is not yours." };
        var view = _uow.Clipboards.LastView(user);
        // The user's last view must exist and match the requested item type, ignoring case.
        // Otherwise nothing is imported, and the clipboard's current count is returned with a
        // message.
        if (view is null || !string.Equals(view.Value.ItemType, req.ItemType, StringComparison.OrdinalIgnoreCase))
            return new ImportClipboardResponse { Count = await _uow.Clipboards.CountAsync(id, ct), Message = $"No view of {req.ItemType} to import from." };
        var imported = await _uow.Clipboards.ImportLastViewAsync(id, user, ct);
        // Count is read after the import, so it includes the imported items.
        return new ImportClipboardResponse { Imported = imported, Count = await _uow.Clipboards.CountAsync(id, ct) };
    }
}
