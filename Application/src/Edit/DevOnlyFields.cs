using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Application.Edit;

/// <summary>
/// The <c>DEVONLY</c> field policy.
/// </summary>
public static class DevOnlyFields
{
    /// <summary>The <c>PROPERTY</c> mark of a developer-only column.</summary>
    public const string DevOnly = "DEVONLY";

    /// <summary>The <c>PROPERTY</c> of a hidden column.</summary>
    public const string Hidden = "HIDDEN";

    /// <summary>
    /// Whether a <c>PROPERTY</c> value carries the mark, matched without case.
    /// </summary>
    public static bool IsDevOnly(string? property)
    {
        return !string.IsNullOrEmpty(property)
            && property.Contains(DevOnly, System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hides a definition's <c>DEVONLY</c> columns on its form.
    /// </summary>
    /// <returns>False when no column was hidden.</returns>
    public static bool TryHideFromForm(string json, out string hidden)
    {
        hidden = json;
        // This cheap check skips parsing when the mark appears nowhere in the text.
        if (string.IsNullOrEmpty(json) || !json.Contains(DevOnly, System.StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        JsonNode? node;
        try
        {
            node = JsonNode.Parse(json, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return false;
        }

        if (node is not JsonObject root || root["formStructure"] is not JsonArray columns)
        {
            return false;
        }

        var withheld = false;
        foreach (var entry in columns)
        {
            if (entry is not JsonObject column)
            {
                continue;
            }

            var property = (column["Property"] as JsonValue)?.TryGetValue(out string? text) == true ? text : null;
            if (!IsDevOnly(property))
            {
                continue;
            }

            // The whole PROPERTY is replaced, so other marks on the column are lost.
            column["Property"] = Hidden;
            withheld = true;
        }

        if (!withheld)
        {
            return false;
        }

        hidden = root.ToJsonString();
        return true;
    }

    /// <summary>
    /// The payload keys that must go before a <c>DEVONLY</c> edit is saved:
    /// the developer-only columns and every key that is not ASCII.
    /// </summary>
    public static IReadOnlyList<string> KeysToStrip(
        IEnumerable<string> payloadKeys,
        IEnumerable<string> devOnlyColumns)
    {
        var columns = new HashSet<string>(
            devOnlyColumns.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()),
            System.StringComparer.OrdinalIgnoreCase);
        // With no developer-only columns nothing is stripped, not even non-ASCII keys.
        if (columns.Count == 0)
        {
            return System.Array.Empty<string>();
        }

        return payloadKeys
            .Where(k => columns.Contains(k) || !System.Text.Ascii.IsValid(k))
            .ToList();
    }

    /// <summary>
    /// The first payload key that is not ASCII, or null when there is none.
    /// </summary>
    public static string? FirstNonAsciiKey(IEnumerable<string> payloadKeys)
    {
        return payloadKeys.FirstOrDefault(k => !System.Text.Ascii.IsValid(k));
    }
}
