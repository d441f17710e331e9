namespace Application.Dtos;

// The startup advert. No present code reads a member of these, so they hold none yet.

/// <summary>Today's advert for a user.</summary>
public sealed class AdvertDto
{
}

/// <summary>An advert as the admin page lists and edits it.</summary>
public sealed class AdvertAdminDto
{
}

/// <summary>An admin's changes to an advert.</summary>
public sealed class AdvertAdminUpdateDto
{
}
