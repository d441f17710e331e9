namespace Application.Dtos;

public sealed class ClipboardsSummaryResponseDto
{
}

public sealed class ClipboardCountsDto
{
}

public sealed class RemoveClipboardItemsRequest
{
}

public sealed class RemoveClipboardItemsResponse
{
}

public sealed class MergeClipboardRequest
{
}

public sealed class ImportClipboardRequest
{
}

public sealed class ImportClipboardResponse
{
}
