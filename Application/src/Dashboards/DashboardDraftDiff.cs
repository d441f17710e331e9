using System.Text.Json;
using Application.Dtos;

namespace Application.Dashboards;

/// <summary>Describes what changed between the published dashboard and its draft. Compares element by element, matching on
/// uuid, and lists the draft's queries and class sources that differ from what is live.</summary>
public static class DashboardDraftDiff
{
    /// <summary>Whether two payloads hold the same JSON, whatever their formatting. Two identical strings are always the
    /// same; otherwise both have to parse.</summary>
    public static bool SameDocument(string a, string b)
    {
        // Identical strings count as the same before any parsing, so two equal payloads match even
        // when neither is valid JSON.
        if (string.Equals(a, b, StringComparison.Ordinal))
        {
            return true;
        }
        using JsonDocument? first = TryParse(a);
        using JsonDocument? second = TryParse(b);
        // Once the strings differ, a side that fails to parse makes the result false, never an
        // exception.
        return first != null && second != null && JsonElement.DeepEquals(first.RootElement, second.RootElement);
    }

    /// <param name="publishedJson">The dashboard's stored payload - what is live now.</param>
    /// <param name="draftJson">The draft's stored payload.</param>
    public static List<BrivelinDraftChange> Describe(string? publishedJson, string draftJson)
    {
        List<BrivelinDraftChange> changes = [];

        using JsonDocument?  was = TryParse(publishedJson);
        using JsonDocument?  now = TryParse(draftJson);
        // A missing published payload (null) lands here as well, so a dashboard with nothing live
        // is reported as one wholesale replacement.
        if (was == null || now == null)
        {
            // If either side does not parse there is nothing to compare element by element.
            changes.Add(new BrivelinDraftChange { Text = "The dashboard's settings are replaced as a whole" });
            return changes;
        }

        // Each in turn, so the changes come out grouped by kind of element.
        Compare(changes, Entries(was.RootElement, "Groups"), Entries(now.RootElement, "Groups"), GroupName, GroupDifferences, "Groups rearranged");
        Compare(changes, Entries(was.RootElement, "Items"),  Entries(now.RootElement, "Items"),  ItemName,  ItemDifferences,  "Items rearranged");
        Compare(changes, Entries(was.RootElement, "Widgets"), Entries(now.RootElement, "Widgets"), WidgetName, WidgetDifferences, "Marker widgets rearranged");

        return changes;
    }

    /// <summary>The draft's queries that differ from the board that is already live - and only those: an item or widget that
    /// is switched off, or whose query was there already and active, has nothing new to check.</summary>
    public static List<(string Uuid, string What, string Query)> QueriesToCheck(string? publishedJson, string draftJson)
    {
        List<(string, string, string)> checks = [];
        using JsonDocument? now = TryParse(draftJson);
        if (now == null)
        {
            //The draft does not parse: nothing to check.
            return checks;
        }
        using JsonDocument? was = TryParse(publishedJson);

        Dictionary<string, JsonElement> oldItems   = was == null ? [] : ByUuid(Entries(was.RootElement, "Items"));
        Dictionary<string, JsonElement> oldWidgets = was == null ? [] : ByUuid(Entries(was.RootElement, "Widgets"));

        foreach (JsonElement item in Entries(now.RootElement, "Items"))
        {
            if (!Bool(Section(item, "general"), "active", true))
            {
                continue;
            }
            string uuid = Str(item, "uuid");
            // A uuid that is not live leaves liveItem as a default element, so the Section and Str
            // calls on it below read empty rather than throw.
            oldItems.TryGetValue(uuid, out JsonElement liveItem);
            bool wasActive = liveItem.ValueKind != JsonValueKind.Undefined && Bool(Section(liveItem, "general"), "active", true);

            if (Str(item, "type").Equals("Venn", StringComparison.OrdinalIgnoreCase))
            {
                //Every set behind a venn diagram has its own query, so each one is its own row, named for the set.
                JsonElement after    = Section(Section(item, "data"), "venndata");
                JsonElement before   = Section(Section(liveItem, "data"), "venndata");
                // && binds tighter than ||: skip when the item was live with the very same sets,
                // or when the draft's sets are not an array.
                if (wasActive && SameElement(before, after) || after.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }
                foreach (JsonElement set in after.EnumerateArray())
                {
                    string sql = Str(set, "sqldata");
                    if (!string.IsNullOrWhiteSpace(sql))
                    {
                        // Each set's query is wrapped as a subquery, so it has to expose a column
                        // named itemid for the check to run.
                        checks.Add((uuid, ItemName(item) + ", set \"" + Str(set, "labeldata") + "\"", "select a.itemid from ( " + sql + " ) a"));
                    }
                }
                continue;
            }

            // An item drawn from a class rather than a query has no statement of its own to run.
            if (DashboardClassSource.Read(item) is not null)
            {
                continue;
            }
            string sqlText = Str(Section(item, "data"), "sql");
            // Skips an empty query, or one that was live, was drawn from its query rather than a
            // class, and has the same text.
            if (string.IsNullOrWhiteSpace(sqlText) || wasActive && DashboardClassSource.Read(liveItem) is null && Str(Section(liveItem, "data"), "sql") == sqlText)
            {
                continue;
            }
            checks.Add((uuid, ItemName(item), sqlText));
        }

        foreach (JsonElement widget in Entries(now.RootElement, "Widgets"))
        {
            if (!Bool(Section(widget, "general"), "active", true))
            {
                continue;
            }
            string sql = Str(Section(widget, "data"), "sql");
            if (string.IsNullOrWhiteSpace(sql))
            {
                continue;
            }
            string uuid = Str(widget, "uuid");
            // A widget that was switched off before and is on now is checked again, even when its
            // query text is unchanged.
            if (oldWidgets.TryGetValue(uuid, out JsonElement liveWidget) && Str(Section(liveWidget, "data"), "sql") == sql && Bool(Section(liveWidget, "general"), "active", true))
            {
                continue;
            }
            checks.Add((uuid, WidgetName(widget), sql));
        }

        return checks;
    }

    /// <summary>The draft's active items that count a chosen class and whose class source is new or differs from the live
    /// board's, leaving aside how the result is shown.</summary>
    public static List<(string Uuid, string What, DashboardClassSource Source)> ClassSourcesToCheck(string? publishedJson, string draftJson)
    {
        List<(string, string, DashboardClassSource)> changed = [];

        //Only what is counted is compared; how many, in which order and in which state it is shown is set aside.
        DashboardClassSource Bare(DashboardClassSource s) => s with { Top = null, Sort = null, State = null, Count = null, SplitTop = null };

        using JsonDocument? now = TryParse(draftJson);
        if (now == null)
        {
            //The draft does not parse: nothing to check.
            return changed;
        }
        using JsonDocument? was = TryParse(publishedJson);

        Dictionary<string, JsonElement> oldItems = was == null ? [] : ByUuid(Entries(was.RootElement, "Items"));

        foreach (JsonElement item in Entries(now.RootElement, "Items"))
        {
            if (!Bool(Section(item, "general"), "active", true))
            {
                continue;
            }
            DashboardClassSource source = DashboardClassSource.Read(item);
            if (source is null || !source.IsChosen)
            {
                continue;
            }
            string uuid = Str(item, "uuid");
            // liveSource is null when the uuid is not live, when the live item is switched off, or when
            // it has no class source.
            DashboardClassSource liveSource = oldItems.TryGetValue(uuid, out JsonElement published) && Bool(Section(published, "general"), "active", true)
                ? DashboardClassSource.Read(published) : null;
            //An item that was not live and counting a class before is new to check.
            if (liveSource is null || Bare(liveSource) != Bare(source))
            {
                changed.Add((uuid, ItemName(item), source));
            }
        }

        return changed;
    }

    private static void Compare(List<BrivelinDraftChange> changes, List<JsonElement> before, List<JsonElement> after,
        Func<JsonElement, string> name, Func<JsonElement, JsonElement, List<string>> differences, string rearranged)
    {
        Dictionary<string, JsonElement> oldById = ByUuid(before);
        Dictionary<string, JsonElement> newById = ByUuid(after);

        foreach (JsonElement element in after)
        {
            string uuid = Str(element, "uuid");
            // An element without a uuid cannot be matched, so it is never reported as added,
            // edited or removed.
            if (uuid == "")
            {
                continue;
            }
            if (!oldById.TryGetValue(uuid, out JsonElement was))
            {
                changes.Add(new BrivelinDraftChange { Uuid = uuid, Text = name(element) + ": added" });
                continue;
            }
            List<string> said = differences(was, element);
            if (said.Count > 0)
            {
                changes.Add(new BrivelinDraftChange { Uuid = uuid, Text = name(element) + ": " + string.Join(", ", said) });
            }
        }

        foreach (JsonElement element in before)
        {
            string uuid = Str(element, "uuid");
            if (uuid != "" && !newById.ContainsKey(uuid))
            {
                changes.Add(new BrivelinDraftChange { Uuid = uuid, Text = name(element) + ": removed" });
            }
        }

        //The uuids present on both sides, in their order; a different order means the elements were rearranged.
        List<string> oldOrder = before.Select(e => Str(e, "uuid")).Where(newById.ContainsKey).ToList();
        List<string> newOrder = after.Select(e => Str(e, "uuid")).Where(oldById.ContainsKey).ToList();
        if (!oldOrder.SequenceEqual(newOrder))
        {
            changes.Add(new BrivelinDraftChange { Text = rearranged });
        }
    }

    /// <summary>What is different about a board item - written as fragments that stand after its name.</summary>
    private static List<string> ItemDifferences(JsonElement was, JsonElement now)
    {
        List<string> said = [];
        JsonElement oldGeneral = Section(was, "general");
        JsonElement newGeneral = Section(now, "general");
        JsonElement oldData = Section(was, "data");
        JsonElement newData = Section(now, "data");

        // The query and the class source both live on the item, so they are read together.
        if (Str(oldData, "sql") != Str(newData, "sql"))
        {
            said.Add("query edited");
        }
        DashboardClassSource before = DashboardClassSource.Read(was);
        DashboardClassSource after  = DashboardClassSource.Read(now);
        if (before is null && after is not null)
        {
            // Tested in order: a single collection wins over a class's collections, and that wins
            // over a plain value box.
            said.Add(after.CountsCollection ? "now counts a collection" : after.CountsCollections ? "now counts a class's collections" : after.ValueBox ? "now counts a class" : "now draws a class");
        }
        else if (before is not null && after is null)
        {
            said.Add("now drawn from its query");
        }
        else if (before is not null && after is not null && before.ValueBox == after.ValueBox)
        {
            if (after.CountsCollection)
            {
                //Counting a single collection: say whether it is newly so, or another collection than before.
                if (!before.CountsCollection)
                {
                    said.Add("now counts a collection");
                }
                else if (before.CollectionId != after.CollectionId)
                {
                    said.Add("now counts another collection");
                }
            }
            else if (before.CountsCollection)
            {
                //No longer counting a single collection.
                said.Add(after.CountsCollections ? "now counts a class's collections" : "now counts a whole class");
            }
            else if (before.ClassId != after.ClassId)
            {
                said.Add(after.ValueBox ? "now counts another class" : "now draws another class");
            }
            // Only a value box over a whole class can switch between counting its collections and
            // its items.
            if (after.ValueBox && !before.CountsCollection && !after.CountsCollection && before.CountsCollections != after.CountsCollections)
            {
                //The collections a whole class comes to, against the class itself.
                said.Add(after.CountsCollections ? "now counts collections" : "now counts items");
            }
            if (before.Top != after.Top)
            {
                said.Add(after.Top is null ? "now shows every collection" : $"now shows the {after.Top} largest");
            }
            if (before.Sort != after.Sort)
            {
                said.Add(after.Sort switch { "desc" => "now largest first", "asc" => "now smallest first", _ => "now in the class's order" });
            }
            if (before.State != after.State)
            {
                said.Add(after.State switch { "end" => "now end states only", "notend" => "now leaves out end states", _ => "now any state" });
            }
            if (before.SplitClassId != after.SplitClassId)
            {
                said.Add(after.SplitClassId is null ? "no longer split by a class" : before.SplitClassId is null ? "now split by a class" : "now split by another class");
            }
            if (after.SplitClassId is not null)
            {
                if (before.WithinId != after.WithinId)
                {
                    said.Add(after.WithinId is null ? "now counts every item" : before.WithinId is null ? "now counts only the items in a list" : "now counts the items in another list");
                }
                // The segment count is reported only when the item was split before too; a newly
                // split item already says "now split by a class".
                if (before.SplitClassId is not null && before.SplitTop != after.SplitTop)
                {
                    said.Add(after.SplitTop is null ? "now shows every segment" : $"now shows the {after.SplitTop} largest segments");
                }
            }
        }

        if (Str(oldData, "content") != Str(newData, "content"))
        {
            // Frames and connectors keep an address in their content, so the wording follows the
            // item type.
            said.Add(Str(now, "type").ToLowerInvariant() is "frame" or "connector" ? "address changed" : "content edited");
        }
        if (!SameElement(Section(Section(was, "data"), "venndata"), Section(Section(now, "data"), "venndata")))
        {
            said.Add("sets changed");
        }
        if (!SameElement(Section(Section(was, "data"), "types"), Section(Section(now, "data"), "types")))
        {
            said.Add("register types changed");
        }
        if (!SameElement(Section(Section(was, "data"), "feeds"), Section(Section(now, "data"), "feeds")) ||
            Str(Section(was, "data"), "startdate") != Str(Section(now, "data"), "startdate"))
        {
            said.Add("progress lines changed");
        }

        string oldTitle = Str(oldGeneral, "title");
        string newTitle = Str(newGeneral, "title");
        if (oldTitle != newTitle)
        {
            said.Add(oldTitle == "" ? "title added" : "renamed from \"" + oldTitle + "\"");
        }
        if (!Str(was, "type").Equals(Str(now, "type"), StringComparison.OrdinalIgnoreCase))
        {
            said.Add("now a " + Str(now, "type"));
        }
        string oldFormat = Str(oldGeneral, "format");
        string newFormat = Str(newGeneral, "format");
        if (oldFormat != newFormat)
        {
            said.Add(oldFormat == "" ? "shown as " + newFormat : $"shown as {newFormat} (was {oldFormat})");
        }
        // A missing width reads as 6, so a draft that writes 6 explicitly where the live one had
        // none is not a change.
        int oldWidth = Int(oldGeneral, "tile", 6);
        int newWidth = Int(newGeneral, "tile", 6);
        if (oldWidth != newWidth)
        {
            said.Add($"width {oldWidth} to {newWidth} columns");
        }
        // A missing height reads as 320, with the same effect as the width default.
        int oldHeight = Int(oldGeneral, "height", 320);
        int newHeight = Int(newGeneral, "height", 320);
        if (oldHeight != newHeight)
        {
            said.Add($"height {oldHeight} to {newHeight}");
        }
        // An item with no active flag counts as switched on, matching the filters in
        // QueriesToCheck.
        bool oldActive = Bool(oldGeneral, "active", true);
        bool newActive = Bool(newGeneral, "active", true);
        if (oldActive != newActive)
        {
            said.Add(newActive ? "switched on" : "switched off");
        }
        string oldDefault = Str(oldGeneral, "defaultvalue");
        string newDefault = Str(newGeneral, "defaultvalue");
        if (oldDefault != newDefault)
        {
            said.Add(newDefault == "" ? "no longer has a starting value" : "now starts as " + newDefault);
        }
        if (Str(oldGeneral, "prerequisite") != Str(newGeneral, "prerequisite") ||
            Str(oldGeneral, "notsetmarkers") != Str(newGeneral, "notsetmarkers"))
        {
            said.Add("when it shows changed");
        }
        // guuid sits on the item itself, not under general.
        if (Str(was, "guuid") != Str(now, "guuid"))
        {
            said.Add("moved to another group");
        }

        // Nothing recognised above, but the two elements are still not the same - saying that at least, rather than nothing
        // at all.
        if (said.Count == 0 && !SameElement(was, now))
        {
            said.Add("settings changed");
        }
        return said;
    }

    private static List<string> GroupDifferences(JsonElement was, JsonElement now)
    {
        List<string> said = [];
        JsonElement oldGeneral = Section(was, "general");
        JsonElement newGeneral = Section(now, "general");

        string oldTitle = Str(oldGeneral, "title");
        string newTitle = Str(newGeneral, "title");
        if (oldTitle != newTitle)
        {
            said.Add(oldTitle == "" ? "title added" : "renamed from \"" + oldTitle + "\"");
        }
        bool oldActive = Bool(oldGeneral, "active", true);
        bool newActive = Bool(newGeneral, "active", true);
        if (oldActive != newActive)
        {
            said.Add(newActive ? "switched on" : "switched off");
        }
        if (Str(Section(was, "data"), "headercontent") != Str(Section(now, "data"), "headercontent") ||
            Str(Section(was, "data"), "footercontent") != Str(Section(now, "data"), "footercontent"))
        {
            said.Add("header or footer edited");
        }

        // Nothing recognised above, but the two elements are still not the same - saying that at least.
        if (said.Count == 0 && !SameElement(was, now))
        {
            said.Add("settings changed");
        }
        return said;
    }

    private static List<string> WidgetDifferences(JsonElement was, JsonElement now)
    {
        List<string> said = [];
        JsonElement oldGeneral = Section(was, "general");
        JsonElement newGeneral = Section(now, "general");

        if (Str(Section(was, "data"), "sql") != Str(Section(now, "data"), "sql"))
        {
            said.Add("query edited");
        }

        string oldTitle = Str(oldGeneral, "title");
        string newTitle = Str(newGeneral, "title");
        if (oldTitle != newTitle)
        {
            said.Add(oldTitle == "" ? "title added" : "renamed from \"" + oldTitle + "\"");
        }
        if (Str(oldGeneral, "format") != Str(newGeneral, "format"))
        {
            said.Add(Str(newGeneral, "format") == "RowMarker" ? "now sets a marker per row" : "now sets a marker per column");
        }
        bool oldActive = Bool(oldGeneral, "active", true);
        bool newActive = Bool(newGeneral, "active", true);
        if (oldActive != newActive)
        {
            said.Add(newActive ? "switched on" : "switched off");
        }

        // Nothing recognised above, but the two elements are still not the same - saying that at least.
        if (said.Count == 0 && !SameElement(was, now))
        {
            said.Add("settings changed");
        }
        return said;
    }

    // The names changes are reported under, with fallbacks for an element whose title has not been filled in yet.
    private static string WidgetName(JsonElement e)
    {
        string title = Str(Section(e, "general"), "title").Trim();
        // A title of only spaces counts as missing.
        return title == "" ? "Untitled marker widget" : title + " marker widget";
    }

    private static string ItemName(JsonElement e)
    {
        string title = Str(Section(e, "general"), "title").Trim();
        if (title != "")
        {
            return title;
        }
        string type = Str(e, "type").Trim().ToLowerInvariant();
        // The type is lower-cased here, so "Venn" reads "Untitled venn".
        return type == "" ? "Untitled item" : "Untitled " + type;
    }

    private static string GroupName(JsonElement e)
    {
        string title = Str(Section(e, "general"), "title").Trim();
        return title == "" ? "Untitled group" : title + " group";
    }

    private static JsonDocument? TryParse(string? json)
    {
        if (json == null)
        {
            return null;
        }
        try
        {
            // Only malformed JSON is caught; it returns null like a null payload.
            return JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static List<JsonElement> Entries(JsonElement root, string name)
    {
        JsonElement section = Section(root, name);
        // A missing section, or one that is not an array, reads as empty, so every element on the
        // other side shows as added or removed.
        return section.ValueKind == JsonValueKind.Array ? section.EnumerateArray().ToList() : [];
    }

    private static Dictionary<string, JsonElement> ByUuid(List<JsonElement> entries)
    {
        // First wins on a duplicated uuid rather than the whole read failing.
        return entries.Select(e => (Uuid: Str(e, "uuid"), E: e))
            .Where(x => x.Uuid != "")
            .GroupBy(x => x.Uuid)
            .ToDictionary(g => g.Key, g => g.First().E);
    }

    private static JsonElement Section(JsonElement e, string name)
    {
        // Returns a default (Undefined) element rather than failing, which lets Section and Str
        // calls chain over missing parts.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement section) ? section : default;
    }

    private static bool SameElement(JsonElement a, JsonElement b)
    {
        if (a.ValueKind == JsonValueKind.Undefined || b.ValueKind == JsonValueKind.Undefined)
        {
            //Either side missing counts as a difference when the other has the section at all.
            return a.ValueKind == b.ValueKind;
        }
        return JsonElement.DeepEquals(a, b);
    }

    private static string Str(JsonElement e, string prop)
    {
        // Null reads as "", and non-strings give their raw JSON text, so 6 and "6" compare equal.
        return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(prop, out JsonElement v) && v.ValueKind != JsonValueKind.Null
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString()
            : "";
    }

    private static int Int(JsonElement e, string prop, int fallback)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out JsonElement v))
        {
            return fallback;
        }
        // A number that is not a whole Int32, such as 6.5 or 3000000000, falls back rather than
        // throw.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n))
        {
            return n;
        }
        // A string such as "8" is accepted too; any other string gives the fallback.
        return v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out int parsed) ? parsed : fallback;
    }

    private static bool Bool(JsonElement e, string prop, bool fallback)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out JsonElement v))
        {
            return fallback;
        }
        if (v.ValueKind == JsonValueKind.True)
        {
            return true;
        }
        if (v.ValueKind == JsonValueKind.False)
        {
            return false;
        }
        // Any string other than "true" (in any case) reads as false, not as the fallback; numbers
        // and null give the fallback.
        return v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? fallback
            : fallback;
    }

}
