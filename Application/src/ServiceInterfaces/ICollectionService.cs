using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Collection events: running them and resolving a pipe chain into its events.</summary>
public interface ICollectionService
{
    /// <summary>Runs one event and logs the run under <paramref name="trigger"/> and <paramref name="author"/>.</summary>
    Task<EventRunResultDto> RunEventLoggedAsync(int eventId, string trigger, string author, CancellationToken ct = default);

    /// <summary>The events a chain of (target type, target id) steps runs, in order, with their labels.</summary>
    Task<IReadOnlyList<(char TargetType, int TargetId, int EventId, string Label)>> GetChainEventPlanAsync(
        IReadOnlyList<(char TargetType, int TargetId)> chain, CancellationToken ct = default);
}
