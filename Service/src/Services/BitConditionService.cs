/*
 * Passes bit-condition calls to the repository and adds the checks its calls do not make:
 * not-found errors, a group check before a run or a bulk add, and clean-up of the object ids
 * given. The list, history and dry-run calls return the repository's results unchanged, typed as
 * object.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>Bit conditions: listed, made active or inactive, dry-run, run now, and bulk adds to a group.</summary>
public sealed class BitConditionService : IBitConditionService
{
    private readonly IBitConditionRepository _repo;

    public BitConditionService(IBitConditionRepository repo) => _repo = repo;

    public async Task<object> GetAllAsync(CancellationToken ct = default)
        => await _repo.GetAllAsync(ct);

    public async Task<object> GetHistoryAsync(int id, int limit, CancellationToken ct = default)
        => await _repo.GetHistoryAsync(id, limit, ct);

    public async Task ToggleActiveAsync(int id, bool active, CancellationToken ct = default)
    {
        // A false result is taken to mean no condition has this id.
        if (!await _repo.SetActiveAsync(id, active, ct))
            throw new KeyNotFoundException($"Bit condition {id} not found.");
    }

    public async Task<object> DryRunAsync(int id, CancellationToken ct = default)
        => await _repo.PreviewAsync(id, ct);

    /// <summary>A run whose condition or group is not there fails, and a failure with a condition is recorded.</summary>
    public async Task<BitConditionRunResultDto> RunNowAsync(int id, string user, CancellationToken ct = default)
    {
        // A missing condition returns before anything is recorded; a missing group records a
        // failure and returns that run's id.
        var condition = await _repo.GetAsync(id, ct);
        if (condition is null)
            return new BitConditionRunResultDto { Message = $"Bit condition {id} not found." };
        if (!await _repo.GroupExistsAsync(condition.GroupId, ct))
        {
            var message = $"Group {condition.GroupId} not found.";
            return new BitConditionRunResultDto { RunId = await _repo.RecordFailureAsync(id, user, message, ct), Message = message };
        }
        var run = await _repo.RunAsync(id, user, ct);
        // Success is set only here, after the repository has run the condition.
        return new BitConditionRunResultDto { Success = true, RunId = run.RunId, Added = run.Added, Removed = run.Removed };
    }

    public async Task<BitConditionAddToGroupResultDto> AddToGroupAsync(BitConditionAddToGroupRequestDto req, string user, CancellationToken ct = default)
    {
        // A null list is treated as empty and blank or null ids are dropped, while repeats are
        // kept; "a", " ", null and "a" leave "a" and "a".
        var ids = (req.ObjectIds ?? []).Where(o => !string.IsNullOrWhiteSpace(o)).ToList();
        if (ids.Count == 0)
            return new BitConditionAddToGroupResultDto { Message = "No objects given." };
        // The group is checked only once there is at least one id.
        if (!await _repo.GroupExistsAsync(req.GroupId, ct))
            return new BitConditionAddToGroupResultDto { Message = $"Group {req.GroupId} not found." };
        return new BitConditionAddToGroupResultDto { Success = true, Added = await _repo.AddToGroupAsync(req.GroupId, ids, ct) };
    }
}
