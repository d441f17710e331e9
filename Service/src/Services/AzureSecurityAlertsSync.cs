/*
 * Lists Defender for Cloud security alerts for each subscription. The base reads subscription ids
 * from the run's azureSubscriptions artifact and pools all alerts, each stamped with its
 * subscriptionId, into one artifact.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Microsoft Defender for Cloud security alerts. Sub-driven.</summary>
public sealed class AzureSecurityAlertsSync : AzureArmPerSubscriptionSync
{
    public AzureSecurityAlertsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    /// <summary>
    /// Artifact key for the pooled alerts.
    /// </summary>
    public override string Endpoint => "azureSecurityAlerts";
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Security/alerts?api-version=2022-01-01",
            accessToken, ct);
}
