using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Application.Edit;

/// <summary>
/// What creating a collection means.
/// </summary>
public static class NewCollectionRules
{
    /// <summary>The only table this concerns.</summary>
    public const string Table = "A_Collection";

    /// <summary>What to show when a collection has no name.</summary>
    public const string NameNeeded = "Give the collection a name.";

    /// <summary>Whether a save is for this table, matched without case.</summary>
    public static bool IsCollectionTable(string? tableRef)
    {
        return string.Equals(tableRef?.Trim(), Table, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether a record id means a blank row to fill in rather than one to change.</summary>
    public static bool IsNewRecord(string? recordId)
    {
        // Only "-1" after trimming counts. "-01" and "" do not.
        return recordId?.Trim() == "-1";
    }

    /// <summary>
    /// The four fields a blank collection is about.
    /// </summary>
    static readonly HashSet<string> Asked = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "type", "collectionclassid", "description"
    };

    /// <summary>
    /// The same form, with the fields a blank collection is not about hidden.
    ///
    /// False when there is nothing to hide or the form cannot be read, in
    /// which case the form is left as it was.
    /// </summary>
    public static bool TrySimplifyForm(string json, out string simple)
    {
        simple = json;
        if (string.IsNullOrEmpty(json))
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

        var changed = false;
        foreach (var entry in columns)
        {
            if (entry is not JsonObject column)
            {
                continue;
            }

            var name = (column["Column"] as JsonValue)?.TryGetValue(out string? text) == true ? text : null;
            // Columns with no name and the asked fields keep their PROPERTY.
            if (name is null || Asked.Contains(name.Trim()))
            {
                continue;
            }

            // Only a column not already HIDDEN counts as a change. A form whose other columns are
            // all hidden returns false.
            if (!string.Equals((column["Property"] as JsonValue)?.TryGetValue(out string? property) == true ? property : null, DevOnlyFields.Hidden, StringComparison.OrdinalIgnoreCase))
            {
                column["Property"] = DevOnlyFields.Hidden;
                changed = true;
            }
        }

        if (!changed)
        {
            return false;
        }

        simple = root.ToJsonString();
        return true;
    }

    /// <summary>
    /// Whether a save inserts a row.
    ///
    /// An operation other than <c>UPDATE</c> or <c>SAVE</c> inserts. Otherwise
    /// the save inserts only when no identity value is given.
    /// </summary>
    public static bool WillInsert(IReadOnlyDictionary<string, string> payload)
    {
        var operation = Value(payload, "_Operation");
        // A missing operation counts as SAVE, and case is ignored. So "insert" or "delete" both
        // give true.
        operation = string.IsNullOrEmpty(operation) ? "SAVE" : operation.ToUpperInvariant();
        if (operation is not ("UPDATE" or "SAVE"))
        {
            return true;
        }

        // An explicit identity value always means an update.
        if (!string.IsNullOrEmpty(Value(payload, "_IdentityValue")))
        {
            return false;
        }

        var identity = Value(payload, "_IdentityField");
        // With no _IdentityField, the key looked at is collectionid.
        return string.IsNullOrEmpty(Value(payload, string.IsNullOrEmpty(identity) ? "collectionid" : identity));
    }

    /// <summary>
    /// A reference made from a name, with each run of white space turned into an underscore.
    /// </summary>
    public static string? CrefFromName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // A blank name gives "", never null.
            return "";
        }

        // For example, "  My  New Set " becomes "My_New_Set".
        return Regex.Replace(name.Trim(), @"\s+", "_");
    }

    /// <summary>
    /// The class a save names, under whichever of its two keys was posted.
    /// </summary>
    public static int? ClassId(IReadOnlyDictionary<string, string> payload)
    {
        // collectionclassid is tried first. The D_ key is used only when the first is missing or
        // not a whole number.
        foreach (var key in new[] { "collectionclassid", "D_collectionclassid" })
        {
            var value = WholeNumber(Value(payload, key));
            if (value is { } id)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a column's own value is blank, found without case.
    /// </summary>
    public static bool IsBlank(IReadOnlyDictionary<string, string> payload, string column)
    {
        return string.IsNullOrWhiteSpace(Value(payload, column));
    }

    /// <summary>
    /// Writes a column under the key it already has, matched without case.
    /// </summary>
    public static void Set(IDictionary<string, string> payload, string column, string value)
    {
        var key = payload.Keys.FirstOrDefault(k => string.Equals(k, column, StringComparison.OrdinalIgnoreCase));
        // The existing key's casing is kept, so no second key differing only in case is added.
        payload[key ?? column] = value;
    }

    /// <summary>
    /// Drops a submitted <c>order</c> that is not a whole number.
    /// </summary>
    public static void KeepStoredOrder(IDictionary<string, string> payload)
    {
        // The matching keys are copied first because entries are removed inside the loop.
        foreach (var key in payload.Keys.Where(k => string.Equals(k, "order", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            if (WholeNumber(payload[key]) is null)
            {
                payload.Remove(key);
            }
        }
    }

    /// <summary>
    /// A payload value by column, found without case.
    /// </summary>
    private static string? Value(IReadOnlyDictionary<string, string> payload, string key)
    {
        // When keys differ only by case, the first one enumerated wins.
        foreach (var pair in payload)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                return pair.Value;
            }
        }

        return null;
    }

    /// <summary>Whether a column should be shown in the simplified definition form.</summary>
    public static bool IsAsked(string? column)
    {
        return Asked.Contains(column?.Trim() ?? "");
    }

    public static bool HasWholeNumber(IReadOnlyDictionary<string, string> payload, string column) => WholeNumber(Value(payload, column)) is not null;

    private static int? WholeNumber(string? text)
    {
        // Only a sign is allowed around the digits, after trimming. So "-3" parses, while "1,000"
        // and "2.0" give null.
        return int.TryParse(text?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }
}
