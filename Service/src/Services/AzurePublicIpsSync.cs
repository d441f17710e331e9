/*
 * Two per-subscription ARM listings, one for public IP addresses and one for Defender for Cloud
 * secure scores. Each subclass supplies only an endpoint key and a URL, and the base pools the
 * items from all subscriptions into one artifact under that key.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Public IP addresses. Sub-driven.</summary>
public sealed class AzurePublicIpsSync : AzureArmPerSubscriptionSync
{
    public AzurePublicIpsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    /// <summary>
    /// Items are stored under this key. If the run has no azureSubscriptions artifact, the base
    /// throws before this class makes any call.
    /// </summary>
    public override string Endpoint => "azurePublicIps";
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Network/publicIPAddresses?api-version=2023-09-01",
            accessToken, ct);
}

/// <summary>Microsoft Defender for Cloud secure score. Sub-driven.</summary>
public sealed class AzureSecureScoresSync : AzureArmPerSubscriptionSync
{
    public AzureSecureScoresSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureSecureScores";
    /// <summary>
    /// This URL uses a different api-version from the network listing above, because each URL pins
    /// its own.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Security/secureScores?api-version=2020-01-01",
            accessToken, ct);
}
