using System.Text.Json;

namespace Application.ServiceInterfaces;

/// <summary>Bearer-token HTTP client for Graph and ARM JSON APIs.</summary>
public interface IM365GraphClient
{
    /// <summary>Every item of a list response's <c>value</c>, following <c>nextLink</c> pages.</summary>
    Task<IReadOnlyList<JsonElement>> GetAllValuesAsync(string url, string accessToken, CancellationToken ct = default);

    /// <summary>POSTs a JSON body; the response's root object, or null when it has none.</summary>
    Task<JsonElement?> PostObjectAsync(string url, string body, string accessToken, CancellationToken ct = default);
}
