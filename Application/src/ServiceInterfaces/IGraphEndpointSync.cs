namespace Application.ServiceInterfaces;

/// <summary>Collects one endpoint into the run's staging and returns its item count.</summary>
public interface IGraphEndpointSync
{
    /// <summary>The artifact name the items are staged under.</summary>
    string Endpoint { get; }

    /// <summary>Which token the sync needs (e.g. "azure").</summary>
    string Resource { get; }

    Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default);
}
