using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Application.Register;

/// <summary>One custom field of a register type, as its schema describes it.</summary>
/// <param name="Key">The key the value is kept under in an entry's metadata.</param>
/// <param name="Label">What the field is called on screen and in the history.</param>
/// <param name="Kind">The kind of value: <c>text</c>, <c>number</c>, <c>date</c> or <c>checkbox</c>.</param>
/// <param name="Multiline">Whether a text runs to several lines.</param>
/// <param name="Options">The values a dropdown offers; empty for a free field.</param>
/// <param name="Min">The lowest number allowed.</param>
/// <param name="Max">The highest number allowed.</param>
/// <param name="Product">The keys whose numbers multiply to this field's value; empty for a field that is entered.</param>
/// <param name="Closes">Whether a value here marks the entry done.</param>
/// <param name="PanelOnly">Whether the field shows only in the entry's panel.</param>
/// <param name="RunOut">The schema's <c>runOut</c> list, carried through as given.</param>
/// <param name="OptionsFrom">A live source of the options, <c>class:&lt;id&gt;</c> or <c>lookup:&lt;table&gt;.&lt;column&gt;</c>.</param>
public sealed record RegisterField(
    string Key,
    string Label,
    string Kind,
    bool Multiline,
    IReadOnlyList<string> Options,
    decimal? Min,
    decimal? Max,
    IReadOnlyList<string> Product,
    bool Closes,
    bool PanelOnly,
    IReadOnlyList<string>? RunOut,
    string? OptionsFrom);

/// <summary>
/// A register type's custom fields: reading the schema, taking an edit's values into an entry's
/// metadata, and showing a value as text.
/// </summary>
public static class RegisterFields
{
    private const int MaxShort = 200;
    private const int MaxLong = 8000;

    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    private static readonly Regex LeadingNumber = new(@"^\s*-?\d+(\.\d+)?", RegexOptions.CultureInvariant);

    /// <summary>
    /// The fields a type's schema lists (a JSON array of field objects). An entry without a key is
    /// passed over; blank, unreadable or non-array text gives no fields.
    /// </summary>
    public static IReadOnlyList<RegisterField> Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(json, CaseInsensitive);
        }
        catch (JsonException)
        {
            return [];
        }
        if (root is not JsonArray array)
        {
            return [];
        }

        List<RegisterField> fields = [];
        foreach (var f in array.OfType<JsonObject>())
        {
            var key = (Text(f["key"]) ?? "").Trim();
            if (key.Length == 0)
            {
                continue;
            }
            var label = (Text(f["label"]) ?? "").Trim();
            var kind = (Text(f["kind"]) ?? "").Trim();
            var from = (Text(f["optionsFrom"]) ?? "").Trim();
            fields.Add(new RegisterField(
                key,
                label.Length > 0 ? label : key,
                kind.Length > 0 ? kind : "text",
                Bool(f["multiline"]),
                Strings(f["options"]) ?? [],
                Number(f["min"]),
                Number(f["max"]),
                Strings(f["product"]) ?? [],
                Bool(f["closes"]),
                Bool(f["panelOnly"]),
                Strings(f["runOut"]),
                from.Length > 0 ? from : null));
        }
        return fields;
    }

    /// <summary>
    /// An entry's metadata after an edit: the stored values, with each field the edit carries put
    /// in checked (a null or blank value clears it) and each product field worked out again. A key
    /// the edit leaves out keeps its stored value, and keys outside the schema are neither taken
    /// from the edit nor dropped from what is stored.
    /// </summary>
    public static JsonObject Merge(IReadOnlyList<RegisterField> fields, JsonObject? old, JsonObject? edit)
    {
        var merged = old?.DeepClone() as JsonObject ?? new JsonObject();

        if (edit is not null)
        {
            foreach (var f in fields.Where(f => f.Product.Count == 0))
            {
                if (!edit.TryGetPropertyValue(f.Key, out var sent))
                {
                    continue;
                }
                var value = Checked(f, sent, merged[f.Key]);
                if (value is null)
                {
                    merged.Remove(f.Key);
                }
                else
                {
                    merged[f.Key] = value;
                }
            }
        }

        foreach (var f in fields.Where(f => f.Product.Count > 0))
        {
            decimal? product = 1m;
            foreach (var key in f.Product)
            {
                product = product * NumberIn(merged[key]);
            }
            if (product is { } p)
            {
                merged[f.Key] = p;
            }
            else
            {
                merged.Remove(f.Key);
            }
        }
        return merged;
    }

    /// <summary>
    /// A value as plain text: empty for none, a false checkbox or a blank text; <c>Yes</c> for a
    /// ticked box; a date as the interface writes one.
    /// </summary>
    public static string Display(RegisterField field, JsonNode? value)
    {
        switch (value)
        {
            case null:
                return "";
            case JsonArray items:
                return string.Join(", ", items.Select(i => Display(field, i)).Where(s => s.Length > 0));
            case JsonObject:
                return value.ToJsonString();
        }

        var v = (JsonValue)value;
        switch (v.GetValueKind())
        {
            case JsonValueKind.True:
                return "Yes";
            case JsonValueKind.False:
            case JsonValueKind.Null:
                return "";
            case JsonValueKind.Number:
                return v.TryGetValue<decimal>(out var n) ? n.ToString(CultureInfo.InvariantCulture) : v.ToJsonString();
        }

        var text = (Text(v) ?? "").Trim();
        if (IsKind(field, "date") && text.Length > 0)
        {
            try
            {
                return ProjectTasks.Show(ProjectTasks.Date(text, field.Label));
            }
            catch (ArgumentException)
            {
                // A stored value that is not a date is shown as it is.
            }
        }
        return text;
    }

    /// <summary>
    /// A sent value as it is kept, or null to clear it. A value the same as the stored one is
    /// kept as it is, so a choice no longer offered does not stop the rest of an edit.
    /// </summary>
    private static JsonNode? Checked(RegisterField f, JsonNode? sent, JsonNode? stored)
    {
        if (sent is null || sent is JsonValue blank && blank.GetValueKind() == JsonValueKind.Null)
        {
            return null;
        }
        if (stored is not null && JsonNode.DeepEquals(sent, stored))
        {
            return stored.DeepClone();
        }

        if (IsKind(f, "checkbox") || IsKind(f, "bool") || IsKind(f, "boolean"))
        {
            return YesNo(sent) ?? throw new ArgumentException($"{f.Label} must be yes or no.");
        }

        var text = sent is JsonValue v ? (Text(v) ?? "").Trim() : throw new ArgumentException($"{f.Label} must be a single value.");
        if (text.Length == 0)
        {
            return null;
        }

        if (IsKind(f, "number"))
        {
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var n))
            {
                throw new ArgumentException($"{f.Label} must be a number.");
            }
            if (f.Min is { } min && n < min || f.Max is { } max && n > max)
            {
                throw new ArgumentException($"{f.Label} must be from {f.Min?.ToString(CultureInfo.InvariantCulture) ?? "any"} to {f.Max?.ToString(CultureInfo.InvariantCulture) ?? "any"}.");
            }
            return n;
        }

        if (IsKind(f, "date"))
        {
            return ProjectTasks.Text(ProjectTasks.Date(text, f.Label));
        }

        if (f.Options.Count > 0)
        {
            // The option's own spelling is kept, so "high" is stored as "High".
            return f.Options.FirstOrDefault(o => string.Equals(o.Trim(), text, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"\"{text}\" is not one of the choices for {f.Label}.");
        }

        var limit = f.Multiline ? MaxLong : MaxShort;
        if (text.Length > limit)
        {
            throw new ArgumentException($"{f.Label} is longer than {limit} characters.");
        }
        return text;
    }

    private static bool IsKind(RegisterField f, string kind)
        => string.Equals(f.Kind?.Trim(), kind, StringComparison.OrdinalIgnoreCase);

    /// <summary>The number a value holds: a number, or the number a text starts with ("3 - Likely" gives 3).</summary>
    private static decimal? NumberIn(JsonNode? node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        if (v.GetValueKind() == JsonValueKind.Number)
        {
            return v.TryGetValue<decimal>(out var n) ? n : null;
        }
        var m = LeadingNumber.Match(Text(v) ?? "");
        return m.Success && decimal.TryParse(m.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    private static JsonNode? YesNo(JsonNode node)
    {
        if (node is not JsonValue v)
        {
            return null;
        }
        return v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => (Text(v) ?? "").Trim().ToLowerInvariant() switch
            {
                "true" or "yes" or "1" => true,
                "false" or "no" or "0" => false,
                _ => null,
            },
        };
    }

    private static string? Text(JsonNode? node)
        => node is JsonValue v
            ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
            : null;

    private static bool Bool(JsonNode? node)
        => node is JsonValue v && (v.GetValueKind() == JsonValueKind.True
            || string.Equals(Text(v)?.Trim(), "true", StringComparison.OrdinalIgnoreCase));

    private static decimal? Number(JsonNode? node)
        => node is JsonValue v && decimal.TryParse(Text(v)?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>An array's entries as text, blanks dropped; null when there is no array.</summary>
    private static IReadOnlyList<string>? Strings(JsonNode? node)
        => node is JsonArray a
            ? a.Select(Text).Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToList()
            : null;
}
