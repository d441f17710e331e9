using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>One data integrity check for the admin integrity page.</summary>
public interface IIntegrityCheck
{
    string Id { get; }
    string Category { get; }
    string Name { get; }
    string Description { get; }
    Task<IntegrityResultDto> RunAsync(CancellationToken ct = default);
    /// <summary>Removes the failing item (or group) a failure's key names; false when it cannot.</summary>
    Task<bool> DeleteAsync(string key, CancellationToken ct = default);
}
