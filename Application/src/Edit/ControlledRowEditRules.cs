using Application.Dtos;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Application.Edit;

/// <summary>
/// The answer, in one place, to which of a controlled item's fields may be saved.
/// </summary>
public static class ControlledRowEditRules
{
    /// <summary>The <c>PROPERTY</c> a column's mark must carry for the column to refuse an edit.</summary>
    public const string ReadOnly = "READONLY";

    /// <summary>What a refused edit is shown to say.</summary>
    public const string Refusal = "A controlled item is part of the product and cannot be deleted. Its editable fields can still be changed.";

    /// <summary>
    /// Whether a record id names a controlled item rather than an ordinary row.
    ///
    /// Controlled items are identified by an integer below -1.
    /// </summary>
    public static bool IsControlledId(string? recordId)
    {
        // Ids are compared after trimming. "-1" is the blank new row, not a controlled item, so
        // only values from -2 down count. Non-numbers never count, so " -7 " is controlled and
        // "abc" is not.
        return long.TryParse(recordId?.Trim(), out var id) && id < -1;
    }

    /// <summary>
    /// The columns withheld from a caller for a table: <c>sql</c> and
    /// <c>payloadsql</c> for <c>Sys_Event</c>, none otherwise.
    /// </summary>
    public static IReadOnlySet<string> HiddenColumns(string? tableRef)
    {
        if (!string.Equals(tableRef?.Trim(), "Sys_Event", System.StringComparison.OrdinalIgnoreCase))
        {
            // Each call gets a new set, so a caller may change it freely. An empty set means
            // nothing is hidden.
            return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
        return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "sql", "payloadsql" };
    }

    /// <summary>
    /// The event a caller is handed for a controlled item: flagged as controlled,
    /// with its script withheld.
    /// </summary>
    public static CollectionEventDetailDto ForCaller(CollectionEventDetailDto d)
    {
        // The same object is changed and returned, not a copy. Blanking Sql keeps the script from
        // reaching the caller.
        d.Controlled = true;
        d.Sql = "";
        return d;
    }

    /// <summary>
    /// A requested edit with everything but the description taken from what is
    /// stored.
    /// </summary>
    public static CollectionEventUpdateDto KeepStoredExceptDescription(CollectionEventDetailDto stored, CollectionEventUpdateDto requested)
    {
        // Only Description comes from the request. A property later added to the DTO keeps its
        // default here unless it is copied from stored.
        return new CollectionEventUpdateDto
        {
            Active = stored.Active,
            Order = stored.Order,
            Frequency = stored.Frequency,
            DayTrigger = stored.DayTrigger,
            TargetCollectionRef = stored.TargetCollectionRef,
            ActionRef = stored.ActionRef,
            SynchroniseType = stored.SynchroniseType,
            Actionalytic = stored.Actionalytic,
            SetRef = stored.SetRef,
            ConditionCollectionId = stored.ConditionCollectionId,
            Sql = stored.Sql,
            Description = requested.Description,
        };
    }

    /// <summary>
    /// Whether a site, rather than the product, owns the value behind a mark:
    /// true for sync exception values 3 to 5.
    /// </summary>
    public static bool SiteMayEdit(int syncException)
    {
        // Any other value, including 0, leaves the column to the product.
        return syncException is 3 or 4 or 5;
    }

    /// <summary>
    /// The payload keys a site may not change: those of columns it does not own,
    /// apart from the row identity.
    /// </summary>
    public static IReadOnlyList<string> KeysToStrip(IEnumerable<string> payloadKeys, ControlledRow row)
    {
        // The identity column is never locked, so the key survives stripping and the row can still
        // be found.
        var locked = new HashSet<string>(
            row.Columns.Where(c => !SiteMayEdit(c.SyncException) && !string.Equals(c.Name, row.IdentityColumn, System.StringComparison.OrdinalIgnoreCase)).Select(c => c.Name),
            System.StringComparer.OrdinalIgnoreCase);
        // Keys come back in payload order. A key that is not one of the row's columns is never
        // stripped.
        return payloadKeys.Where(locked.Contains).ToList();
    }

    /// <summary>
    /// Marks the fields a site may not change as read only.
    ///
    /// Adds <c>READONLY</c> to each column's <c>PROPERTY</c> unless that column may
    /// be changed, hides the given columns and blanks their values, and sets the
    /// <c>controlledReadOnly</c> marker.
    /// </summary>
    public static bool TryMarkReadOnly(string json, ControlledRow row, out string marked, IReadOnlySet<string>? hidden = null)
    {
        marked = json;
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

        var changeable = new HashSet<string>(
            row.Columns.Where(c => SiteMayEdit(c.SyncException)).Select(c => c.Name),
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var entry in columns)
        {
            if (entry is not JsonObject column)
            {
                continue;
            }

            var name = (column["Column"] as JsonValue)?.TryGetValue(out string? columnName) == true ? columnName : null;
            if (name is null)
            {
                continue;
            }

            // Hidden wins over read only and replaces the whole PROPERTY, dropping any other
            // marks.
            if (hidden?.Contains(name) == true)
            {
                column["Property"] = DevOnlyFields.Hidden;
                continue;
            }

            var property = (column["Property"] as JsonValue)?.TryGetValue(out string? p) == true ? p : null;
            // This is a substring test, so a column already read only or hidden is not marked a
            // second time.
            if (!string.IsNullOrEmpty(property) && (property.Contains(ReadOnly, System.StringComparison.OrdinalIgnoreCase) || property.Contains(DevOnlyFields.Hidden, System.StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            if (!changeable.Contains(name))
            {
                // For example, "REQUIRED" becomes "REQUIRED,READONLY".
                column["Property"] = string.IsNullOrEmpty(property) ? ReadOnly : property + "," + ReadOnly;
            }
        }

        if (hidden is { Count: > 0 } && root["recordData"] is JsonObject data)
        {
            // The keys are copied first because the object cannot change while it is being
            // enumerated.
            foreach (var key in data.Select(kv => kv.Key).Where(hidden.Contains).ToList())
            {
                data[key] = "";
            }
        }

        // The marker is set whenever the form parses, even if no column changed.
        root["controlledReadOnly"] = true;
        marked = root.ToJsonString();
        return true;
    }
}
