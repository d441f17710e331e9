namespace Application.Dtos;

/// <summary>One of a user's saved places.</summary>
public sealed class BookmarkDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>True for a marker, made from the client's current place.</summary>
    public bool Marker { get; set; }
    public DateTime Created { get; set; }
}

/// <summary>A user's bookmarks, newest first, and how many they have in all.</summary>
public sealed class BookmarksResponseDto
{
    public List<BookmarkDto> Items { get; set; } = [];
    public int Total { get; set; }
}

public sealed class CreateBookmarkRequest
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>The client's current place.</summary>
public sealed class CreateMarkerRequest
{
    public string Url { get; set; } = "";
    /// <summary>Blank: the marker is titled by the time it was made.</summary>
    public string? Title { get; set; }
}

public sealed class CreateMarkerResponse
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
}

/// <summary>What the client needs to open a bookmark.</summary>
public sealed class BookmarkLaunchDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}
