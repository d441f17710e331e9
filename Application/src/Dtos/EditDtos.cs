namespace Application.Dtos;

/// <summary>The outcome of saving an edit form: an error, a page to go to, or a pinned item to open.</summary>
public sealed class EditSaveResult
{
    public string Operation { get; set; } = "";
    public string? Error { get; set; }
    public string? RedirectUrl { get; set; }
    public int? Pin { get; set; }
}

/// <summary>A user account's current and highest role.</summary>
public sealed class CvUserRolesDto
{
    public int RoleId { get; set; }
    public int MaxRoleId { get; set; }
}

/// <summary>The access account a grant gave, and whether it was made by it.</summary>
public sealed class CvUserGrantResultDto
{
    public int CvUserId { get; set; }
    public bool Created { get; set; }
}

/// <summary>What the admin menu needs to know about the record it is opened on.</summary>
public sealed class AdminMenuContextDto
{
    public bool CommentOn { get; set; }
    public string ClassRef { get; set; } = "";
    public long DefaultCollectionId { get; set; }
    public List<AdminMenuCollectionDto> Collections { get; set; } = [];
    public AdminMenuActionalyticDto? Actionalytic { get; set; }
    public long DashboardParentId { get; set; }
}

/// <summary>One change a dashboard draft makes to the published dashboard.</summary>
public sealed class BrivelinDraftChange
{
    /// <summary>The element changed, or null for a change to the dashboard as a whole.</summary>
    public string? Uuid { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>A collection event as stored.</summary>
public sealed class CollectionEventDetailDto
{
    public bool Controlled { get; set; }
    public bool Active { get; set; }
    public int Order { get; set; }
    public string Frequency { get; set; } = "";
    public string DayTrigger { get; set; } = "";
    public string TargetCollectionRef { get; set; } = "";
    public string ActionRef { get; set; } = "";
    public string SynchroniseType { get; set; } = "";
    public string Actionalytic { get; set; } = "";
    public string SetRef { get; set; } = "";
    public int? ConditionCollectionId { get; set; }
    public string Sql { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>A collection event as sent for saving.</summary>
public sealed class CollectionEventUpdateDto
{
    public bool Active { get; set; }
    public int Order { get; set; }
    public string Frequency { get; set; } = "";
    public string DayTrigger { get; set; } = "";
    public string TargetCollectionRef { get; set; } = "";
    public string ActionRef { get; set; } = "";
    public string SynchroniseType { get; set; } = "";
    public string Actionalytic { get; set; } = "";
    public string SetRef { get; set; } = "";
    public int? ConditionCollectionId { get; set; }
    public string Sql { get; set; } = "";
    public string Description { get; set; } = "";
}
