namespace Application.Dtos;

// The asset views. No present code reads a member of these, so they hold none yet.

public sealed class AssetAsIsItemDto
{
}

public sealed class AssetAppVulnerabilityDto
{
}

public sealed class AssetApplicationsDto
{
}

public sealed class AssetAccessLogDto
{
}

public sealed class AssetCollectionsDto
{
}

public sealed class AssetCollectionUpdateRequest
{
}

public sealed class AssetModelSpecDto
{
}
