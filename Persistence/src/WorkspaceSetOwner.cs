namespace Persistence;

/// <summary>
/// Who owns a collection in the workspace set. The values are the numbers
/// WorkspaceSetSql.OwnerAsync's SQL returns, so they must not change.
/// </summary>
public enum WorkspaceSetOwner
{
    /// <summary>Not in the workspace set, or no such collection.</summary>
    NotWorkspace = 0,
    /// <summary>A workspace collection of the caller.</summary>
    Caller = 1,
    /// <summary>A workspace collection of another user.</summary>
    Other = 2,
}
