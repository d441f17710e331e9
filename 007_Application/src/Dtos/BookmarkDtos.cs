namespace Application.Dtos;

public sealed class BookmarksResponseDto
{
}

public sealed class CreateBookmarkRequest
{
}

public sealed class CreateMarkerRequest
{
}

public sealed class CreateMarkerResponse
{
}
