/*
 * Lists Advisor recommendations for every subscription in the run's azureSubscriptions artifact.
 * The shared base loops over those subscriptions, stamps subscriptionId on each item and stores
 * all items as one pooled array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Advisor recommendations, one per recommendation. Sub-driven.</summary>
public sealed class AzureAdvisorSync : AzureArmPerSubscriptionSync
{
    public AzureAdvisorSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    /// <summary>
    /// Artifact key that the pooled array is stored under for this run.
    /// </summary>
    public override string Endpoint => "azureAdvisorRecommendations";
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Advisor/recommendations?api-version=2025-01-01",
            accessToken, ct);
}
