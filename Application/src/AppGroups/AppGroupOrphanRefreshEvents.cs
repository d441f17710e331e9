namespace Application.AppGroups;

/// <summary>
/// The events that refresh the orphan app groups after a group is made: the RATIONALISE_Orphans
/// events, the DATA_INTEGRITY_AppGroup - Orphans events, and the finding event (null when there is
/// none).
/// </summary>
public sealed record AppGroupOrphanRefreshEvents(List<int> OrphanList, List<int> DataIntegrityList, int? Finding);
