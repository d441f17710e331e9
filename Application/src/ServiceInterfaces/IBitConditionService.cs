/*
 * Service contract for bit conditions: list them, read a condition's run history, switch one on or
 * off, preview a run, run it now and add objects to a group. Several results are typed only as
 * object.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IBitConditionService
{
    Task<object> GetAllAsync(CancellationToken ct = default);
    Task<object> GetHistoryAsync(int id, int limit, CancellationToken ct = default);
    Task ToggleActiveAsync(int id, bool active, CancellationToken ct = default);
    Task<object> DryRunAsync(int id, CancellationToken ct = default);
    Task<BitConditionRunResultDto> RunNowAsync(int id, string user, CancellationToken ct = default);
    Task<BitConditionAddToGroupResultDto> AddToGroupAsync(BitConditionAddToGroupRequestDto req, string user, CancellationToken ct = default);
}
