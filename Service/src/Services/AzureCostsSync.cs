using System.Text.Json;
using System.Text.Json.Nodes;
using Application.ServiceInterfaces;
using Application.RepositoryInterfaces;

namespace Service.Services;

/// <summary>
/// Azure costs per subscription (sub-driven). POSTs a Cost Management query for the last
/// 30 days, actual cost summed and grouped by resource id and resource type. Each raw row is
/// a positional array [cost, resourceId, resourceType]; it is emitted as an object with those
/// three fields, so the artifact is object-per-item like the rest of the Azure surface.
/// </summary>
public sealed class AzureCostsSync : AzureArmPerSubscriptionSync
{
    public AzureCostsSync(IM365GraphClient graph, IM365StagingRepository repo) : base(graph, repo) { }

    public override string Endpoint => "azureCosts";

    protected override async Task<IReadOnlyList<JsonNode>> FetchForSubscriptionAsync(
        string subscriptionId, string accessToken, CancellationToken ct)
    {
        // Window: the last 30 days up to today (UTC).
        var end   = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var start = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-dd");
        // The $$ raw string leaves single braces as literal JSON; only {{start}} and {{end}} are
        // interpolated.
        var body = $$"""
        { "type": "ActualCost", "timeframe": "Custom",
          "timePeriod": { "from": "{{start}}", "to": "{{end}}" },
          "dataset": { "granularity": "None",
            "aggregation": { "totalCost": { "name": "Cost", "function": "Sum" } },
            "grouping": [ { "type": "Dimension", "name": "ResourceId" },
                          { "type": "Dimension", "name": "ResourceType" } ] } }
        """;
        var items = new List<JsonNode>();
        // A long result comes a page at a time: each page's properties.nextLink is POSTed the same
        // body for the next page of rows.
        for (string? url = $"https://management.azure.com/subscriptions/{subscriptionId}/providers/Microsoft.CostManagement/query?api-version=2023-03-01";
             !string.IsNullOrEmpty(url); )
        {
            var raw = await Graph.PostObjectAsync(url, body, accessToken, ct);
            url = raw is { } page && page.TryGetProperty("properties", out var pageProps)
                  && pageProps.TryGetProperty("nextLink", out var next) && next.ValueKind == JsonValueKind.String
                  ? next.GetString() : null;
            // A response without properties.rows yields an empty list for this subscription, not an
            // error.
            if (raw is { } r
                && r.TryGetProperty("properties", out var props)
                && props.TryGetProperty("rows", out var rows)
                && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    // Non-array rows are skipped rather than failing the subscription.
                    if (row.ValueKind != JsonValueKind.Array) continue;
                    var cells = row.EnumerateArray().ToList();
                    // Positions follow the query: Cost first, then the two groupings in order. Cost
                    // keeps its raw JSON number; missing cells become null.
                    items.Add(new JsonObject
                    {
                        ["cost"]         = cells.Count > 0 ? JsonNode.Parse(cells[0].GetRawText()) : null,
                        ["resourceId"]   = cells.Count > 1 ? cells[1].GetString() : null,
                        ["resourceType"] = cells.Count > 2 ? cells[2].GetString() : null,
                    });
                }
            }
        }
        return items;
    }
}
