using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json.Nodes;

namespace Service.Services;

/// <summary>
/// Defender for Cloud security assessments: every assessment with status + resource, per
/// subscription — what failed and on which resource, under the security score. Uses the
/// configured SubscriptionID global; when empty, enumerates every subscription the token can
/// see. Objects stamped with subscriptionId so Accumulate can derive each row's TenantGuid.
/// </summary>
public sealed class AzureAssessmentsSync : IGraphEndpointSync
{
    /// <summary>
    /// Kept separate from the discovery call's api-version; changing it can change the assessment
    /// payload shape.
    /// </summary>
    private const string ApiVersion = "2020-01-01";  // pinned
    private readonly IM365GraphClient _graph;
    private readonly IM365StagingRepository _repo;
    private readonly ILogger<AzureAssessmentsSync> _log;

    public AzureAssessmentsSync(IM365GraphClient graph, IM365StagingRepository repo, ILogger<AzureAssessmentsSync> log)
    { _graph = graph; _repo = repo; _log = log; }

    public string Endpoint => "defenderForCloudAssessments";
    public string Resource => "azure";

    public async Task<int> SyncAsync(Guid runId, string accessToken, CancellationToken ct = default)
    {
        var subs = new List<string>();
        // A configured SubscriptionID wins: exactly that one subscription is read and no discovery
        // happens.
        var globalSub = await _repo.GetGlobalPropertyAsync("SubscriptionID", ct);
        if (!string.IsNullOrWhiteSpace(globalSub))
        {
            subs.Add(globalSub.Trim());
        }
        else
        {
            // Discovery only when the global is blank. Entries without a string subscriptionId are
            // skipped.
            foreach (var item in await _graph.GetAllValuesAsync($"https://management.azure.com/subscriptions?api-version=2022-12-01", accessToken, ct))
                if (item.TryGetProperty("subscriptionId", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.String)
                    subs.Add(id.GetString()!);
            _log.LogInformation("defenderForCloudAssessments: SubscriptionID global empty; discovered {Count} subscription(s).", subs.Count);
        }

        var all = new JsonArray();
        // Unlike the sub-driven base, a failing subscription is not caught here. One error aborts
        // the sync and nothing is inserted.
        foreach (var sub in subs)
        {
            foreach (var item in await _graph.GetAllValuesAsync(
                $"https://management.azure.com/subscriptions/{sub}/providers/Microsoft.Security/assessments?api-version={ApiVersion}", accessToken, ct))
            {
                var obj = JsonNode.Parse(item.GetRawText())!.AsObject();
                obj["subscriptionId"] = sub;   // stamp subscription scope for Accumulate's TenantGuid
                all.Add(obj);
            }
        }

        // Stored even when empty, e.g. when discovery finds no subscriptions.
        await _repo.InsertGraphJsonAsync(runId, Endpoint, all.ToJsonString(), ct);
        return all.Count;
    }
}
