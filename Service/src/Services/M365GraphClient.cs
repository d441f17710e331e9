/*
 * Sends GET and POST requests with a bearer token and a JSON accept header, and reads JSON
 * answers. GetAllValuesAsync follows next-page links until a page has none, gathering every page's
 * value array. PostObjectAsync returns the answer's root object. Both build requests through
 * Request, which can move ARM URLs to a configured base, and send them through SendAsync, which
 * turns a failed status into an HttpRequestException.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Configuration;

namespace Service.Services;

/// <summary>
/// Bearer-token JSON client for ARM and Graph. The setting <c>AzureArm:BaseAddress</c>, when set,
/// takes the place of https://management.azure.com in every URL it is given.
/// </summary>
public sealed class M365GraphClient : IM365GraphClient
{
    private const string ArmBase = "https://management.azure.com";

    private readonly HttpClient _http;
    private readonly string? _armBase;

    public M365GraphClient(HttpClient http, IConfiguration cfg)
    {
        _http = http;
        // Null when the setting is missing or blank. A trailing slash is trimmed because the rest
        // of an ARM URL starts with one, so a base ending in "/" would otherwise give a double
        // slash.
        _armBase = string.IsNullOrWhiteSpace(cfg["AzureArm:BaseAddress"]) ? null : cfg["AzureArm:BaseAddress"]!.TrimEnd('/');
    }

    public async Task<IReadOnlyList<JsonElement>> GetAllValuesAsync(string url, string accessToken, CancellationToken ct = default)
    {
        var all = new List<JsonElement>();
        string? next = url;
        // Stops when a page has no string link, when the body is empty, or when the root is not a
        // JSON object. A page without a value array adds nothing, but its link is still followed.
        while (!string.IsNullOrEmpty(next))
        {
            using var req = Request(HttpMethod.Get, next, accessToken);
            using var doc = await SendAsync(req, ct);
            if (doc?.RootElement is { ValueKind: JsonValueKind.Object } root)
            {
                if (root.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Array)
                    all.AddRange(value.EnumerateArray().Select(v => v.Clone()));
                // ARM pages name the link nextLink and Graph pages name it @odata.nextLink;
                // nextLink is tried first.
                next = (root.TryGetProperty("nextLink", out var link) || root.TryGetProperty("@odata.nextLink", out link))
                       && link.ValueKind == JsonValueKind.String ? link.GetString() : null;
            }
            else next = null;
        }
        return all;
    }

    public async Task<JsonElement?> PostObjectAsync(string url, string body, string accessToken, CancellationToken ct = default)
    {
        using var req = Request(HttpMethod.Post, url, accessToken);
        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        using var doc = await SendAsync(req, ct);
        // An empty body, or a root that is not an object, gives null. The root is cloned before
        // the document is disposed.
        return doc?.RootElement is { ValueKind: JsonValueKind.Object } root ? root.Clone() : null;
    }

    private HttpRequestMessage Request(HttpMethod method, string url, string accessToken)
    {
        if (_armBase is not null && url.StartsWith(ArmBase, StringComparison.OrdinalIgnoreCase))
            url = _armBase + url[ArmBase.Length..];
        var req = new HttpRequestMessage(method, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return req;
    }

    /// <summary>A failed status throws, with the service's error code and message when it gives them.</summary>
    private async Task<JsonDocument?> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var res = await _http.SendAsync(req, ct);
        // The body is read before the status check so that a failed answer can be described from
        // it.
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // The raw body is the detail unless it parses as JSON with an error object, in which
            // case its code and message are used. For example,
            // {"error":{"code":"Forbidden","message":"Denied"}} gives "Forbidden: Denied", and a
            // body that is not JSON keeps its raw text.
            var detail = text;
            try
            {
                using var err = JsonDocument.Parse(text);
                if (err.RootElement.ValueKind == JsonValueKind.Object && err.RootElement.TryGetProperty("error", out var e)
                    && e.ValueKind == JsonValueKind.Object)
                    detail = $"{(e.TryGetProperty("code", out var c) ? c.GetString() : "")}: {(e.TryGetProperty("message", out var m) ? m.GetString() : "")}";
            }
            catch (JsonException) { }
            // The status code is passed to the exception, so callers can branch on it without
            // parsing the message.
            throw new HttpRequestException($"{req.Method} {req.RequestUri} answered {(int)res.StatusCode}: {detail}", null, res.StatusCode);
        }
        // An empty or blank body gives null; otherwise the caller owns the document and disposes
        // it.
        return string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
    }
}
