namespace Application.Dtos;

// The startup advert.

/// <summary>Today's advert for a user; an Id of 0 when there is none to show.</summary>
public sealed class AdvertDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>An advert as the admin page lists and edits it.</summary>
public sealed class AdvertAdminDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Active { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Order { get; set; }
    public int Dismissals { get; set; }
}

/// <summary>An admin's changes to an advert; a null member keeps the stored value.</summary>
public sealed class AdvertAdminUpdateDto
{
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? Url { get; set; }
    public bool? Active { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? Order { get; set; }
}
