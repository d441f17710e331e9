using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Bit conditions, their runs, and the groups (collections) they keep.</summary>
public interface IBitConditionRepository
{
    Task<List<BitConditionDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>The condition, or null when there is none.</summary>
    Task<BitConditionDto?> GetAsync(int id, CancellationToken ct = default);
    /// <summary>The condition's runs, newest first, at most <paramref name="limit"/>.</summary>
    Task<List<BitConditionRunDto>> GetHistoryAsync(int id, int limit, CancellationToken ct = default);
    /// <summary>False when there is no such condition.</summary>
    Task<bool> SetActiveAsync(int id, bool active, CancellationToken ct = default);
    Task<bool> GroupExistsAsync(int groupId, CancellationToken ct = default);
    /// <summary>What a run would change: the objects the condition holds for that the group lacks, and the reverse.</summary>
    Task<BitConditionDryRunDto> PreviewAsync(int id, CancellationToken ct = default);
    /// <summary>Brings the group in line with the condition and records the run, in one transaction.</summary>
    Task<BitConditionRunDto> RunAsync(int id, string user, CancellationToken ct = default);
    /// <summary>Records a run that could not be made.</summary>
    Task<int> RecordFailureAsync(int id, string user, string message, CancellationToken ct = default);
    /// <summary>Adds the objects the group lacks; returns how many.</summary>
    Task<int> AddToGroupAsync(int groupId, IReadOnlyCollection<string> objectIds, CancellationToken ct = default);
}
