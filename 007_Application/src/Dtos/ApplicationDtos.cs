namespace Application.Dtos;

public sealed class ApplicationAttributesDto
{
}

public sealed class ApplicationDistributionDto
{
}

public sealed class ApplicationDependenciesDto
{
}

public sealed class ApplicationDependencyAddRequest
{
    public string? OtherApplicationId { get; set; }
    public string Relationship { get; set; } = "";
}
