namespace Application.Dtos;

public sealed class BitConditionToggleRequestDto
{
    public bool Active { get; set; }
}

/// <summary>
/// A yes/no test over objects, kept as the membership of one group (a collection): its SQL lists the
/// ids of the objects for which it holds. The SQL is withheld from callers.
/// </summary>
public sealed class BitConditionDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Active { get; set; }
    public int GroupId { get; set; }
    public string GroupName { get; set; } = "";
    public DateTime? LastRun { get; set; }
}

/// <summary>One recorded run of a condition.</summary>
public sealed class BitConditionRunDto
{
    public int RunId { get; set; }
    public int ConditionId { get; set; }
    public string RunBy { get; set; } = "";
    public DateTime RanAt { get; set; }
    public bool Success { get; set; }
    public int Added { get; set; }
    public int Removed { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>What a run would change in the group, changing nothing.</summary>
public sealed class BitConditionDryRunDto
{
    public int Id { get; set; }
    public int GroupId { get; set; }
    public List<string> Add { get; set; } = [];
    public List<string> Remove { get; set; } = [];
}

public sealed class BitConditionAddToGroupRequestDto
{
    public int GroupId { get; set; }
    public List<string> ObjectIds { get; set; } = [];
}

/// <summary>A run that did not succeed is answered with 400 and this same body.</summary>
public sealed class BitConditionRunResultDto
{
    public bool Success { get; set; }
    public int RunId { get; set; }
    public int Added { get; set; }
    public int Removed { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>An add that did not succeed is answered with 400 and this same body.</summary>
public sealed class BitConditionAddToGroupResultDto
{
    public bool Success { get; set; }
    public int Added { get; set; }
    public string Message { get; set; } = "";
}
