using System.Text.Json;
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

// The Azure ARM surface — eleven endpoints sharing one shape: sub-driven (they read the
// azureSubscriptions artifact already landed in the run), one ARM call per subscription, each
// object stamped with subscriptionId so Accumulate can assign its per-subscription TenantGuid,
// pooled into one artifact. Ten are list-shaped GETs; AzureCostsSync POSTs a cost query and
// reshapes its positional rows into objects.

/// <summary>
/// Base for the sub-driven, one-call-per-subscription, object-per-item Azure surface.
/// Each concrete implementation fetches the items for one subscription.
/// </summary>
public abstract class AzureArmPerSubscriptionSync : IGraphEndpointSync
{
    protected readonly IM365GraphClient Graph;
    protected readonly IM365StagingRepository Repo;
    protected AzureArmPerSubscriptionSync(IM365GraphClient graph, IM365StagingRepository repo)
    { Graph = graph; Repo = repo; }

    /// <summary>The ARM call for one subscription.</summary>
    protected abstract Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct);

    public abstract string Endpoint { get; }
    public string Resource => "azure";

    /// <summary>List-shaped helper for the straightforward cases — returns every value as a node.</summary>
    protected async Task<IReadOnlyList<JsonNode>> ListAsync(
        string url, string accessToken, CancellationToken ct)
    {
        var values = await Graph.GetAllValuesAsync(url, accessToken, ct);
        // JsonElement is read-only. Re-parsing each value into a JsonNode lets SyncAsync add
        // subscriptionId.
        return values.Select(v => JsonNode.Parse(v.GetRawText())!).ToList();
    }

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        // Subscription list from the azureSubscriptions artifact landed earlier in this run.
        var subListJson = await Repo.GetGraphJsonAsync(runId, "azureSubscriptions", ct)
            ?? throw new InvalidOperationException(
                $"{Endpoint} requires the 'azureSubscriptions' endpoint to have landed earlier in this run.");

        var subIds = new List<string>();
        // The artifact root must be a JSON array. Entries without a string subscriptionId are
        // skipped.
        using (var subDoc = JsonDocument.Parse(subListJson))
            foreach (var v in subDoc.RootElement.EnumerateArray())
                if (v.TryGetProperty("subscriptionId", out var sid) && sid.ValueKind == JsonValueKind.String)
                    subIds.Add(sid.GetString()!);

        var all = new JsonArray();
        foreach (var sub in subIds)
        {
            IReadOnlyList<JsonNode> nodes;
            // Cancellation still propagates. Any other failure drops just that subscription, so
            // the stored array and count may cover only some subscriptions.
            try { nodes = await FetchForSubscriptionAsync(sub, accessToken, ct); }
            catch (OperationCanceledException) { throw; }
            catch { continue; }   // a failing subscription is skipped, not fatal
            foreach (var node in nodes)
            {
                // Outside the try, so a non-object item fails the whole sync rather than one
                // subscription.
                var obj = node.AsObject();
                // Overwrites any subscriptionId the item already carried.
                obj["subscriptionId"] = sub; // stamp scope for Accumulate's per-sub TenantGuid
                all.Add(obj);
            }
        }

        // Written even when empty, so the artifact exists for every run that gets this far.
        await Repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        return all.Count;
    }
}
