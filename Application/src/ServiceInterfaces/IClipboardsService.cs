using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IClipboardsService
{
    /// <summary>Note the order: checkedItems comes before cid.</summary>
    Task<ClipboardsSummaryResponseDto> GetSummaryAsync(string user, int checkedItems, int cid, int roleId, CancellationToken ct = default);
    Task<ClipboardCountsDto> GetCountsAsync(string user, CancellationToken ct = default);
    /// <summary>Returns how many items were deleted.</summary>
    Task<int> ClearAsync(int id, string user, CancellationToken ct = default);
    /// <summary>The clipboard's item ids as one string.</summary>
    Task<string> GetIdsAsync(int id, string user, CancellationToken ct = default);
    Task<int> GetCountAsync(int id, string user, CancellationToken ct = default);
    Task<RemoveClipboardItemsResponse> RemoveItemsAsync(int id, RemoveClipboardItemsRequest req, string user, CancellationToken ct = default);
    /// <summary>Returns the id of the resulting clipboard.</summary>
    Task<int> MergeAsync(MergeClipboardRequest req, string user, CancellationToken ct = default);
    Task<ImportClipboardResponse> ImportItemsAsync(int id, ImportClipboardRequest req, string user, CancellationToken ct = default);
}
