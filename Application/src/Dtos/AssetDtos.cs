namespace Application.Dtos;

// The asset views.

/// <summary>An application the asset has installed now.</summary>
public sealed class AssetAsIsItemDto
{
    public string ApplicationId { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Version { get; set; } = "";
    public string AppGroupName { get; set; } = "";
}

/// <summary>A known vulnerability of an application the asset has installed now.</summary>
public sealed class AssetAppVulnerabilityDto
{
    public string ApplicationId { get; set; } = "";
    public string CveId { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Title { get; set; } = "";
}

/// <summary>The applications an asset has now and is to have.</summary>
public sealed class AssetApplicationsDto
{
    public string AssetId { get; set; } = "";
    public List<string> AsIs { get; set; } = [];
    public List<string> ToBe { get; set; } = [];
    /// <summary>Whether the caller's role may change the to-be list (editor or above).</summary>
    public bool CanEdit { get; set; }
}

/// <summary>Who used an asset, newest first.</summary>
public sealed class AssetAccessLogDto
{
    public string AssetId { get; set; } = "";
    public List<AssetAccessEntryDto> Entries { get; set; } = [];
}

public sealed class AssetAccessEntryDto
{
    public string UserId { get; set; } = "";
    public DateTime? AccessedOn { get; set; }
}

/// <summary>The collections an asset is in, among all collections.</summary>
public sealed class AssetCollectionsDto
{
    /// <summary>The item id the asset is kept under in its collections.</summary>
    public string ItemId { get; set; } = "";
    /// <summary>Whether the caller's role may change the memberships (editor or above).</summary>
    public bool CanEdit { get; set; }
    public List<AssetCollectionDto> Collections { get; set; } = [];
}

public sealed class AssetCollectionDto
{
    public int CollectionId { get; set; }
    public string Name { get; set; } = "";
    public string ClassName { get; set; } = "";
    public bool Member { get; set; }
    /// <summary>A controlled collection (id below -1) is changed only in development mode.</summary>
    public bool Controlled { get; set; }
}

/// <summary>The collections an asset is to be in; any other collection loses it.</summary>
public sealed class AssetCollectionUpdateRequest
{
    /// <summary>The item id to use instead of the asset id; blank for the asset id.</summary>
    public string? ItemRef { get; set; }
    public List<int> CollectionIds { get; set; } = [];
}

/// <summary>The specification of an asset's make and model.</summary>
public sealed class AssetModelSpecDto
{
    public string AssetId { get; set; } = "";
    public string Make { get; set; } = "";
    public string Model { get; set; } = "";
    public string Type { get; set; } = "";
    public decimal? TecKwh { get; set; }
    public DateTime? DateAvailable { get; set; }
}
