namespace Application.Dtos;

/// <summary>One clipboard and how many items it holds.</summary>
public sealed class ClipboardDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public int Count { get; set; }
}

/// <summary>
/// The caller's clipboards (and, for an administrator, other users'), and what the page in view may do with them.
/// </summary>
public sealed class ClipboardsSummaryResponseDto
{
    public List<ClipboardDto> Mine { get; set; } = [];
    /// <summary>Other users' clipboards; filled for an administrator only.</summary>
    public List<ClipboardDto> Others { get; set; } = [];
    /// <summary>The collection in view (cid), when it is one of the caller's clipboards; otherwise 0.</summary>
    public int CurrentId { get; set; }
    /// <summary>Whether the checked items may be removed from the clipboard in view.</summary>
    public bool CanRemoveChecked { get; set; }
    /// <summary>The item type of the caller's last view, which an import takes; null when there is none.</summary>
    public string? ImportType { get; set; }
    public int ImportCount { get; set; }
}

public sealed class ClipboardCountsDto
{
    public List<ClipboardDto> Clipboards { get; set; } = [];
    public int Total { get; set; }
}

public sealed class RemoveClipboardItemsRequest
{
    public List<string> ItemIds { get; set; } = [];
}

public sealed class RemoveClipboardItemsResponse
{
    public int Removed { get; set; }
    public int Count { get; set; }
}

/// <summary>The items of one clipboard are added to another; both must be the caller's.</summary>
public sealed class MergeClipboardRequest
{
    public int SourceId { get; set; }
    public int TargetId { get; set; }
}

/// <summary>The item type the client expects its last view to hold.</summary>
public sealed class ImportClipboardRequest
{
    public string ItemType { get; set; } = "";
}

public sealed class ImportClipboardResponse
{
    public int Imported { get; set; }
    public int Count { get; set; }
    public string Message { get; set; } = "";
}
