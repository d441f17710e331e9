namespace Application.Dtos;

public sealed class BitConditionToggleRequestDto
{
    public bool Active { get; set; }
}

public sealed class BitConditionAddToGroupRequestDto
{
}

/// <summary>A run that did not succeed is answered with 400 and this same body.</summary>
public sealed class BitConditionRunResultDto
{
    public bool Success { get; set; }
}

/// <summary>An add that did not succeed is answered with 400 and this same body.</summary>
public sealed class BitConditionAddToGroupResultDto
{
    public bool Success { get; set; }
}
