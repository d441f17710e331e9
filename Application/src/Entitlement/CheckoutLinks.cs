/*
 * Turns the operator's checkout JSON into CheckoutLinks, then into the handoff config DTO. Parse
 * keeps each URL only when Https accepts it, and ToConfig returns an empty DTO unless links exist
 * and their test-mode flag matches the install's. Parse gives null for malformed JSON, a
 * non-object root, or an unusable monthly link, while a bad annual or portal link becomes an empty
 * string.
 */
using System.Text.Json;

namespace Application.Entitlement;

/// <summary>Hosted-checkout handoff URLs the operator has set up. Plain value.</summary>
public sealed record CheckoutLinks(string Monthly, string Annual, string Portal, bool TestMode);

/// <summary>Parses the operator's checkout JSON and builds the handoff config DTO.</summary>
public static class CheckoutLinkRules {
    public const string TestModeKey = "Checkout:TestMode";

    public static CheckoutLinks? Parse(string json) {
        try {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) {
                return null;
            }

            var monthly = Https(r, "monthly");
            if (monthly.Length == 0) {
                return null;
            }

            // Only a literal JSON true sets test mode; a string "true", the number 1 or a missing
            // key all read as false.
            var testMode = r.TryGetProperty("testMode", out var t) && t.ValueKind == JsonValueKind.True;
            return new CheckoutLinks(monthly, Https(r, "annual"), Https(r, "portal"), testMode);
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>The handoff config for <paramref name="links"/>. Offered only when they were prepared in this install's mode.</summary>
    public static Application.Dtos.CheckoutConfigDto ToConfig(CheckoutLinks? links, bool installIsTestMode) =>
        links == null || links.TestMode != installIsTestMode
            ? new Application.Dtos.CheckoutConfigDto()
            : new Application.Dtos.CheckoutConfigDto {
                Enabled = true,
                Monthly = links.Monthly,
                Annual = links.Annual,
                Portal = links.Portal,
                TestMode = links.TestMode
            };

    private static string Https(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String
        && v.GetString() is { } s
        && Uri.TryCreate(s, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
            ? s
            : "";
}
