namespace Application.Edit;

/// <summary>
/// An admin-controlled column and its sync-exception kind.
/// </summary>
public sealed record ControlledColumn(string Name, int SyncException);
