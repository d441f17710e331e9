/*
 * Two listings over the same virtualMachines path, one returning the full VM models and one using
 * statusOnly=true to return each VM's instance status. Both run per subscription through the base
 * and are stored as separate artifacts, so a single run can hold both.
 */
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>Virtual machines. Sub-driven.</summary>
public sealed class AzureVmsSync : AzureArmPerSubscriptionSync
{
    public AzureVmsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    public override string Endpoint => "azureVms";
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Compute/virtualMachines?api-version=2024-03-01",
            accessToken, ct);
}

/// <summary>
/// Per-VM instance status — the statusOnly=true list. Sub-driven.
/// </summary>
public sealed class AzureVmStatusSync : AzureArmPerSubscriptionSync
{
    public AzureVmStatusSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }
    /// <summary>
    /// This key differs from azureVms, so the status list is stored as its own artifact.
    /// </summary>
    public override string Endpoint => "azureVmStatus";
    /// <summary>
    /// This URL differs from the AzureVmsSync URL only by the statusOnly=true query flag, and the
    /// api-version is the same.
    /// </summary>
    protected override Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
        => ListAsync(
            $"https://management.azure.com/subscriptions/{subscriptionId}/providers/"
            + "Microsoft.Compute/virtualMachines?statusOnly=true&api-version=2024-03-01",
            accessToken, ct);
}
