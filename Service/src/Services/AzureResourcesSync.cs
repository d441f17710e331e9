/*
 * Lists all resources in each subscription through the generic resources path instead of a single
 * provider type. The base supplies the subscription ids.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Every resource per subscription. Sub-driven.</summary>
public sealed class AzureResourcesSync : AzureArmPerSubscriptionSync
{
    public AzureResourcesSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureResources";
    /// <summary>
    /// ListAsync parses each returned value into a JsonNode for the base to stamp.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/resources?api-version=2021-04-01",
            accessToken, ct);
}
