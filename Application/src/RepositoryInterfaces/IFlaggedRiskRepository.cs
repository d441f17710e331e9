/*
 * Flags are addressed by a table name and record id. Raising needs a type and an author; closing
 * needs the flag's id, the author and an optional note, and returns a nullable result.
 * AppGroupExistsAsync and RefreshAppGroupRiskAsync serve app groups, and GetFindEventIdAsync maps
 * a flag type to an optional event id.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Flagged risks on a record: the flag types, and get, raise and close.</summary>
public interface IFlaggedRiskRepository
{
    Task<List<FlaggedRiskTypeDto>> GetTypesAsync(CancellationToken ct = default);
    Task<bool> AppGroupExistsAsync(string recordId, CancellationToken ct = default);
    Task<List<FlaggedRiskDto>> GetAsync(string table, string recordId, CancellationToken ct = default);
    Task<FlaggedRiskDto> RaiseAsync(string table, string recordId, string type, string? note, string author, CancellationToken ct = default);
    Task<FlaggedRiskDto?> CloseAsync(string table, string recordId, int id, string author, string? note, CancellationToken ct = default);
    Task<int?> GetFindEventIdAsync(string type, CancellationToken ct = default);
    Task<string> RefreshAppGroupRiskAsync(int appGroupId, CancellationToken ct = default);
}
