/*
 * Lists network interfaces for each subscription through the shared base. The base takes the
 * subscription ids from the run's azureSubscriptions artifact and stamps each item with its
 * subscriptionId.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Network interfaces. Sub-driven.</summary>
public sealed class AzureNicsSync : AzureArmPerSubscriptionSync
{
    public AzureNicsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureNics";
    /// <summary>
    /// Cancellation from this call propagates to the caller, while any other failure skips only
    /// this subscription.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Network/networkInterfaces?api-version=2023-09-01",
            accessToken, ct);
}
