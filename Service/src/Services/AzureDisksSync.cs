/*
 * Two per-subscription ARM listings, one for managed disks and one for disk snapshots. Each is a
 * thin subclass whose fetch hands a single URL to the base ListAsync. The base runs the
 * subscription loop and stores each listing as its own artifact.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Managed disks. Sub-driven.</summary>
public sealed class AzureDisksSync : AzureArmPerSubscriptionSync
{
    public AzureDisksSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureDisks";
    /// <summary>
    /// Only the subscription id changes in this URL. If the call throws, the base skips that
    /// subscription, so its disks are missing from the artifact but the sync still completes.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Compute/disks?api-version=2023-04-02",
            accessToken, ct);
}

/// <summary>Disk snapshots. Sub-driven.</summary>
public sealed class AzureSnapshotsSync : AzureArmPerSubscriptionSync
{
    public AzureSnapshotsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureSnapshots";
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Compute/snapshots?api-version=2023-04-02",
            accessToken, ct);
}
