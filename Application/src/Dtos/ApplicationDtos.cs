namespace Application.Dtos;

/// <summary>An application of the catalogue, its group and its install counts.</summary>
public sealed class ApplicationAttributesDto
{
    public string ApplicationId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string PackageId { get; set; } = "";
    public bool Component { get; set; }
    public int Risk { get; set; }
    /// <summary>0 when the application is in no group.</summary>
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public string AppGroupTypeName { get; set; } = "";
    /// <summary>Devices it is installed on now.</summary>
    public int AsIsInstalls { get; set; }
    /// <summary>Devices it is to be installed on.</summary>
    public int ToBeInstalls { get; set; }
}

/// <summary>The devices an application is on, in one scope ("AsIs" or "ToBe").</summary>
public sealed class ApplicationDistributionDto
{
    public string ApplicationId { get; set; } = "";
    public string Scope { get; set; } = "";
    public int Devices { get; set; }
    public List<string> AssetIds { get; set; } = new();
}

/// <summary>The applications this one needs (Children) and those that need it (Parents).</summary>
public sealed class ApplicationDependenciesDto
{
    public string ApplicationId { get; set; } = "";
    public List<ApplicationDependencyRowDto> Parents { get; set; } = new();
    public List<ApplicationDependencyRowDto> Children { get; set; } = new();
}

public sealed class ApplicationDependencyRowDto
{
    public string ParentApplicationId { get; set; } = "";
    public string ChildApplicationId { get; set; } = "";
    public string Relationship { get; set; } = "";
    public string Author { get; set; } = "";
    public DateTime? Created { get; set; }
}

public sealed class ApplicationDependencyAddRequest
{
    public string? OtherApplicationId { get; set; }
    public string Relationship { get; set; } = "";
}
