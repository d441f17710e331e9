using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Application.Register;

/// <summary>
/// One line a progress chart draws: a <c>collection</c> line counts a collection's items.
/// </summary>
/// <param name="Kind">What the line reads, such as <c>collection</c>.</param>
/// <param name="Label">The line's label; null when none is stored.</param>
/// <param name="CollectionId">The collection counted, for a collection line.</param>
/// <param name="Sql">The query read, for a line drawn from a query.</param>
public sealed record ProgressFeed(string Kind, string? Label, int? CollectionId, string? Sql);

/// <summary>
/// The lines of a progress chart: as a dashboard's progress item holds them in its <c>data</c>
/// (<c>{"feeds":[...]}</c>), and as a project keeps its own chosen lines (a JSON array of the same
/// line objects, <c>{"kind":"collection","label":"...","collectionid":12}</c>).
/// </summary>
public sealed record DashboardProgress(List<ProgressFeed> Feeds)
{
    private const string CollectionKind = "collection";

    private static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A progress item's data. Text that is blank, not JSON, or without a <c>feeds</c> array
    /// gives no lines.
    /// </summary>
    public static DashboardProgress Read(string? data)
        => new(Parse(data) is JsonObject item && item["feeds"] is JsonArray feeds ? ToFeeds(feeds) : []);

    /// <summary>
    /// A project's own lines, or null when it has chosen none (no value, JSON null, or text that is
    /// not a list). An empty list is a choice of no lines. Only collection lines are kept.
    /// </summary>
    public static List<ProgressFeed>? ReadLines(string? json)
        => Parse(json) is JsonArray lines
            ? ToFeeds(lines).Where(l => l.CollectionId is not null).ToList()
            : null;

    /// <summary>A project's lines as they are stored: each collection with its label, in order.</summary>
    public static string LinesJson(IEnumerable<(int CollectionId, string Label)> lines)
        => new JsonArray(lines.Select(l => (JsonNode)new JsonObject
        {
            ["kind"] = CollectionKind,
            ["label"] = l.Label,
            ["collectionid"] = l.CollectionId,
        }).ToArray()).ToJsonString();

    private static JsonNode? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            return JsonNode.Parse(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The line objects of an array; anything else in it is passed over. A line with no kind is a
    /// collection line when it names a collection.
    /// </summary>
    private static List<ProgressFeed> ToFeeds(JsonArray array)
    {
        List<ProgressFeed> feeds = [];
        foreach (var line in array.OfType<JsonObject>())
        {
            var collectionId = Int(line["collectionid"]);
            var kind = Text(line["kind"])?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(kind))
            {
                kind = collectionId is not null ? CollectionKind : "";
            }
            feeds.Add(new ProgressFeed(kind, Text(line["label"]), collectionId, Text(line["sql"])));
        }
        return feeds;
    }

    private static string? Text(JsonNode? node)
        => node is JsonValue v
            ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
            : null;

    /// <summary>A whole number, given as a number or as its text.</summary>
    private static int? Int(JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        if (v.GetValueKind() == JsonValueKind.Number)
        {
            return v.TryGetValue<int>(out var n) ? n : null;
        }
        return v.TryGetValue<string>(out var s)
            && int.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }
}
