// STAND-IN for Azure Resource Manager (https://management.azure.com), which can't be had here. It serves
// the JSON lying in a folder it is given, on 127.0.0.1 at a random port: a GET of /a/b/c answers the
// array in <folder>/a/b/c.json page by page ({"value": [...], "nextLink": ...}, pageSize items a page);
// a POST to /subscriptions/{id}/providers/Microsoft.CostManagement/query sums the cost rows of
// <folder>/subscriptions/{id}/costs.json ([{date, cost, resourceId, resourceType, ...}]) in the body's
// timePeriod, grouped by the body's grouping dimensions, a page of rows at a time (properties.nextLink, to
// be POSTed the same body). A request without a bearer token gets 401; a
// path with no file gets 404 (SubscriptionNotFound when the subscription has no folder), each with an
// ARM error body. Point the setting AzureArm:BaseAddress at BaseAddress.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Stubs.AzureArm;

public sealed class AzureArmStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly string _folder;
    private readonly int _pageSize;

    /// <summary>The address to put in AzureArm:BaseAddress, e.g. http://127.0.0.1:40123.</summary>
    public string BaseAddress { get; private set; } = "";

    private AzureArmStandIn(string folder, int pageSize)
    {
        _folder = Path.GetFullPath(folder);
        _pageSize = pageSize;
        _app = StandInServer.Create(0);
        _app.MapPost("/subscriptions/{sub}/providers/Microsoft.CostManagement/query", CostQueryAsync);
        _app.MapGet("/{**path}", (HttpContext http, string? path) => List(http, path ?? ""));
    }

    public static async Task<AzureArmStandIn> StartAsync(string folder, int pageSize = 100)
    {
        var standIn = new AzureArmStandIn(folder, pageSize);
        await standIn._app.StartAsync();
        standIn.BaseAddress = StandInServer.Address(standIn._app);
        return standIn;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    /// <summary>By hand: waits until Ctrl+C or SIGTERM stops the stand-in.</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private IResult List(HttpContext http, string path)
    {
        if (Refused(http) is { } refused) return refused;
        if (Load(path + ".json") is not JsonArray items)
            return path.Split('/') is ["subscriptions", var sub, ..] && !Directory.Exists(Path.Combine(_folder, "subscriptions", sub))
                ? Error(404, "SubscriptionNotFound", $"The subscription '{sub}' could not be found.")
                : Error(404, "ResourceNotFound", $"No data for /{path}.");

        var skip = int.TryParse(http.Request.Query["$skiptoken"], out var s) ? s : 0;
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(_pageSize).Select(i => i?.DeepClone()).ToArray()) };
        if (skip + _pageSize < items.Count)
        {
            var query = string.Join("&", http.Request.Query.Where(q => q.Key != "$skiptoken").Select(q => $"{q.Key}={Uri.EscapeDataString(q.Value.ToString())}")
                .Append($"$skiptoken={skip + _pageSize}"));
            page["nextLink"] = $"{BaseAddress}/{path}?{query}";
        }
        return Results.Text(page.ToJsonString(), "application/json");
    }

    private async Task<IResult> CostQueryAsync(HttpContext http, string sub)
    {
        if (Refused(http) is { } refused) return refused;
        if (Load($"subscriptions/{sub}/costs.json") is not JsonArray rows)
            return Error(404, "SubscriptionNotFound", $"The subscription '{sub}' could not be found.");

        var body = JsonNode.Parse(await new StreamReader(http.Request.Body).ReadToEndAsync())!;
        var from = DateTime.Parse((string)body["timePeriod"]!["from"]!, CultureInfo.InvariantCulture);
        var to = DateTime.Parse((string)body["timePeriod"]!["to"]!, CultureInfo.InvariantCulture);
        var groups = (body["dataset"]?["grouping"] as JsonArray ?? []).Select(g => (string)g!["name"]!).ToList();

        var sums = new Dictionary<string, (string?[] Keys, decimal Cost)>();
        foreach (var row in rows.OfType<JsonObject>())
        {
            var day = DateTime.Parse((string)row["date"]!, CultureInfo.InvariantCulture);
            if (day < from || day > to) continue;
            var keys = groups.Select(g => row.FirstOrDefault(p => p.Key.Equals(g, StringComparison.OrdinalIgnoreCase)).Value?.ToString()).ToArray();
            var key = string.Join("\u001f", keys);
            sums[key] = (keys, (sums.TryGetValue(key, out var had) ? had.Cost : 0m) + (decimal)row["cost"]!);
        }

        var columns = new JsonArray(new[] { "Cost" }.Concat(groups).Select(n => (JsonNode)new JsonObject { ["name"] = n }).ToArray());
        var skip = int.TryParse(http.Request.Query["$skiptoken"], out var s) ? s : 0;
        var outRows = new JsonArray(sums.Values.Skip(skip).Take(_pageSize).Select(v =>
            (JsonNode)new JsonArray(new JsonNode?[] { JsonValue.Create(v.Cost) }.Concat(v.Keys.Select(k => (JsonNode?)JsonValue.Create(k))).ToArray())).ToArray());
        var properties = new JsonObject { ["columns"] = columns, ["rows"] = outRows };
        if (skip + _pageSize < sums.Count)
            properties["nextLink"] = $"{BaseAddress}/subscriptions/{sub}/providers/Microsoft.CostManagement/query?api-version={http.Request.Query["api-version"]}&$skiptoken={skip + _pageSize}";
        return Results.Text(new JsonObject { ["properties"] = properties }.ToJsonString(), "application/json");
    }

    private static IResult? Refused(HttpContext http) =>
        http.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
            ? null : Error(401, "AuthenticationFailed", "Authentication failed. The 'Authorization' header is missing.");

    /// <summary>The JSON in the folder at <paramref name="relative"/>; null when there is no such file inside it.</summary>
    private JsonNode? Load(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_folder, relative));
        return full.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
            ? JsonNode.Parse(File.ReadAllText(full)) : null;
    }

    private static IResult Error(int status, string code, string message) =>
        Results.Text(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString(),
            "application/json", statusCode: status);
}
