using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Application.Dtos;

namespace Application.Register;

/// <summary>
/// A project's tasks: dates, dependency and line checks, and plain-text notes on what changed.
/// </summary>
public static class ProjectTasks
{
    /// <summary>Reads a task's date from the <c>yyyy-MM-dd</c> text a date column and a tag both hold.</summary>
    public static DateOnly Date(string? value, string label)
    {
        var trimmed = (value ?? "").Trim();
        // Anything after the date itself, such as a time, is ignored.
        if (trimmed.Length > 10)
            trimmed = trimmed[..10];
        // The format is exact: a month or day without a leading zero fails.
        if (!DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            throw new ArgumentException($"{label} must be a date.");
        return d;
    }

    /// <summary>A date as the text a date column and a tag hold.</summary>
    public static string Text(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A task has to wait for another task of the same plan, and there must be no loop among them.</summary>
    public static void CheckDependencies(IReadOnlyDictionary<int, IReadOnlyCollection<int>> graph, int taskId)
    {
        // taskId must be a key of graph, or the indexer throws.
        foreach (var dep in graph[taskId])
        {
            if (dep == taskId)
                throw new ArgumentException("A task cannot wait for itself.");
            if (!graph.ContainsKey(dep))
                throw new ArgumentException("A task can only wait for another task of the same plan.");
        }
        // Only a loop passing through taskId is looked for.
        if (Reaches(graph, taskId, taskId, []))
            throw new ArgumentException("Those dependencies go round in a loop, so none of those tasks could ever start.");
    }

    /// <summary>Whether <paramref name="target"/> can be reached by following the dependencies on from <paramref name="from"/>.</summary>
    private static bool Reaches(IReadOnlyDictionary<int, IReadOnlyCollection<int>> graph, int from, int target, HashSet<int> seen)
    {
        if (!graph.TryGetValue(from, out var deps))
            return false;
        foreach (var d in deps)
        {
            if (d == target)
                return true;
            // seen stops each task being explored twice, so shared dependencies and loops
            // elsewhere cannot recurse forever.
            if (seen.Add(d) && Reaches(graph, d, target, seen))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Which <b>line</b> each task lands on, from the flags alone; the dates play no part.
    /// Top to bottom, the lines come out as <c>0, 0, 1, 1, 1, 2 …</c>: a task not on the same line as the one before
    /// opens one of its own.
    /// </summary>
    public static int[] Lines(IReadOnlyList<bool> sameLine)
    {
        var lines = new int[sameLine.Count];
        var line = -1;
        for (var i = 0; i < sameLine.Count; i++)
            lines[i] = i == 0 || !sameLine[i] ? ++line : lines[i - 1];
        return lines;
    }

    /// <summary>
    /// Two tasks that share a line must not overlap in time.
    /// </summary>
    public static void CheckLines(IReadOnlyList<ProjectTaskDto> ordered)
    {
        var lines = Lines(ordered.Select(t => t.SameLine).ToList());
        // Tasks of one line are always consecutive, so walking back while the line matches reaches
        // every earlier task on it.
        for (var i = 1; i < ordered.Count; i++)
        {
            if (lines[i] != lines[i - 1])
                continue;
            // Unreadable dates throw here, labelled "Start" or "End".
            var (start, end) = Days(ordered[i]);
            for (var j = i - 1; j >= 0 && lines[j] == lines[i]; j--)
            {
                var (otherStart, otherEnd) = Days(ordered[j]);
                // Bounds are inclusive. A task starting on the day another ends overlaps it, and a
                // milestone counts as one day.
                if (start > otherEnd || otherStart > end)
                    continue;
                var other = ordered[j];
                var when = other.Milestone ? $"on {Show(otherStart)}" : $"{Show(otherStart)} to {Show(otherEnd)}";
                throw new ArgumentException($"\"{ordered[i].Name}\" overlaps \"{other.Name}\" ({when}) on the same line. Change the dates, or put it on a line of its own.");
            }
        }
    }

    /// <summary>
    /// <b>The task of the row below</b>, when this row starts a line and the row below goes on on that same line;
    /// otherwise <c>null</c>.
    /// </summary>
    public static int? NextStartsLine(IReadOnlyList<ProjectTaskDto> ordered, int index) =>
        index >= 0 && index + 1 < ordered.Count && !ordered[index].SameLine && ordered[index + 1].SameLine ? ordered[index + 1].Id : null;

    private static (DateOnly Start, DateOnly End) Days(ProjectTaskDto t)
    {
        var start = Date(t.StartDate, "Start");
        // A milestone's end date is ignored; it ends the day it starts.
        return (start, t.Milestone ? start : Date(t.EndDate, "End"));
    }

    /// <summary>
    /// What one task changed between two plans, as one plain sentence (an empty list when it changed nothing).
    /// A milestone is asked about as a milestone: it has one day and is either done or not, so only that is reported.
    /// </summary>
    public static List<string> Describe(string name, DateOnly oldStart, DateOnly oldEnd, int oldProgress, string oldColour, string oldName, DateOnly newStart, DateOnly newEnd, int newProgress, string newColour, string newName, bool depsChanged, bool oldMilestone = false, bool newMilestone = false, bool oldSameLine = false, bool newSameLine = false, bool moved = false)
    {
        var changes = new List<string>();
        if (oldMilestone != newMilestone)
            changes.Add(newMilestone ? "now a milestone" : "no longer a milestone");
        // Names compare ordinally, so a change of case alone is reported as a rename.
        if (!string.Equals(oldName, newName, StringComparison.Ordinal))
            changes.Add($"renamed from \"{oldName}\"");
        // The new milestone flag picks the branch. For a milestone, a progress move from 40 to 60
        // is not reported, and neither is a changed end.
        if (newMilestone)
        {
            if (oldStart != newStart) changes.Add($"on {Show(newStart)} (was {Show(oldStart)})");
            if ((oldProgress >= 100) != (newProgress >= 100)) changes.Add(newProgress >= 100 ? "done" : "not done");
        }
        else
        {
            if (oldStart != newStart) changes.Add($"starts {Show(newStart)} (was {Show(oldStart)})");
            if (oldEnd != newEnd) changes.Add($"ends {Show(newEnd)} (was {Show(oldEnd)})");
            if (oldProgress != newProgress) changes.Add($"{newProgress}% done (was {oldProgress}%)");
        }
        if (!string.Equals(oldColour, newColour, StringComparison.Ordinal))
            changes.Add($"colour {Colour(newColour)} (was {Colour(oldColour)})");
        if (depsChanged)
            changes.Add("dependencies changed");
        if (moved)
            changes.Add("moved in the plan");
        if (oldSameLine != newSameLine)
            changes.Add(newSameLine ? "now on the same line as the task before" : "now on a line of its own");
        // All changes fold into one sentence, such as "Task Build: starts … (was …), 50% done (was
        // 20%)".
        return changes.Count == 0 ? changes : [$"{Kind(newMilestone)} {name}: {string.Join(", ", changes)}"];
    }

    /// <summary>What to call a task in plain words.</summary>
    public static string Kind(bool milestone) => milestone ? "Milestone" : "Task";

    /// <summary>A milestone either has happened or it has not, so a progress it is asked for reduces to that.</summary>
    public static int MilestoneProgress(int progress) => progress >= 100 ? 100 : 0;

    /// <summary>A date as the interface writes one.</summary>
    public static string Show(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.GetCultureInfo("en-GB"));

    private static string Colour(string c) => c.Length > 0 ? c.ToLowerInvariant() : "default";
}

/// <summary>
/// Turns the <c>Project</c> template's dashboard into one project's dashboard, and reads one back out.
/// </summary>
/// <remarks>
/// <para>
/// The template is a dashboard with a <c>Project</c> marker widget, whose query carries the project's name and tag, and
/// a heading group, titled <c>{F_PROJECT}</c> in the template, whose title and heading carry the project's name.
/// </para>
/// <para>
/// A dashboard's definition is nested JSON (<c>Widgets</c> and <c>Groups</c> are arrays of objects), hence a document.
/// </para>
/// </remarks>
public static class ProjectTemplate
{
    /// <summary>The prefix of a project's reference.</summary>
    public const string Reference = "PROJECT";

    /// <summary>The marker widget's title, by which it is found.</summary>
    public const string ProjectWidgetTitle = "Project";

    /// <summary>Longest a heading may run to be taken as a project's new name.</summary>
    public const int MaxName = 100;

    /// <summary>
    /// A run of several other characters becomes a single underscore.
    /// </summary>
    private static readonly Regex NotRefChar = new("[^A-Za-z0-9]+", RegexOptions.CultureInvariant);
    /// <summary>
    /// The match is lazy, so the first closing tag of any heading level ends the match.
    /// </summary>
    private static readonly Regex FirstHeading = new(@"(<h[1-6][^>]*>)(.*?)(</h[1-6]>)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly Regex AnyTag = new(@"<[^>]+>", RegexOptions.CultureInvariant);
    private static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// The template's dashboard, with one project filled in: the marker widget answers its own tag, and the heading group
    /// carries the name as both the group's title and the heading inside it.
    /// </summary>
    public static string Apply(string templateJson, string name, string tag)
    {
        // A blank template parses as "{}" and then fails for want of widgets.
        var doc = JsonNode.Parse(string.IsNullOrWhiteSpace(templateJson) ? "{}" : templateJson) as JsonObject
            ?? throw new ArgumentException("The project template is not a dashboard.");
        var widgets = doc["Widgets"] as JsonArray ?? throw new ArgumentException("The project template has no marker widgets.");
        var widget = widgets.OfType<JsonObject>().FirstOrDefault(w => string.Equals(w["general"]?["title"]?.GetValue<string>(), ProjectWidgetTitle, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"The project template has no \"{ProjectWidgetTitle}\" marker widget.");
        var widgetData = widget["data"] as JsonObject ?? (JsonObject)(widget["data"] = new JsonObject());
        widgetData["sql"] = MarkerSql(name, tag);
        if (doc["Groups"] is JsonArray groups)
        {
            // The group titled {F_PROJECT} is preferred; otherwise the first object in Groups is
            // used. Without Groups, only the query is set.
            var group = groups.OfType<JsonObject>().FirstOrDefault(g => TitleIs(g, "{F_PROJECT}")) ?? groups.OfType<JsonObject>().FirstOrDefault();
            if (group is not null)
            {
                var general = group["general"] as JsonObject ?? (JsonObject)(group["general"] = new JsonObject());
                general["title"] = name;
                var groupData = group["data"] as JsonObject ?? (JsonObject)(group["data"] = new JsonObject());
                groupData["headercontent"] = HeaderHtml(name);
            }
        }
        // The document is written out again, so the output's formatting need not match the
        // template's.
        return doc.ToJsonString();
    }

    /// <summary>
    /// A project's dashboard under a new name: the marker widget's query, and the heading group found by its old title
    /// (or the template's), or else by a heading reading the old name. Returns the text unchanged when nothing was rewritten.
    /// </summary>
    public static string Rename(string json, string oldName, string newName, string tag)
    {
        if (string.IsNullOrWhiteSpace(json) || JsonNode.Parse(json) is not JsonObject doc)
            return json;
        var changed = false;
        var widget = (doc["Widgets"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(w => string.Equals(w["general"]?["title"]?.GetValue<string>(), ProjectWidgetTitle, StringComparison.OrdinalIgnoreCase));
        if (widget is not null)
        {
            var widgetData = widget["data"] as JsonObject ?? (JsonObject)(widget["data"] = new JsonObject());
            widgetData["sql"] = MarkerSql(newName, tag);
            // Finding the widget counts as a change even when the query is already the same.
            changed = true;
        }
        var groups = (doc["Groups"] as JsonArray)?.OfType<JsonObject>().ToList();
        // The old title is looked for before the template's title, so a dashboard that was already
        // renamed is still found.
        var group = groups?.FirstOrDefault(g => TitleIs(g, oldName)) ?? groups?.FirstOrDefault(g => TitleIs(g, "{F_PROJECT}"));
        if (group is not null)
        {
            var general = group["general"] as JsonObject ?? (JsonObject)(group["general"] = new JsonObject());
            general["title"] = newName;
            if (group["data"] is JsonObject groupData)
            {
                var header = groupData["headercontent"]?.GetValue<string>();
                // Only a header carrying the class that HeaderHtml writes is replaced, so a
                // heading edited by hand keeps its markup.
                if (header is not null && header.Contains("cv-project-title", StringComparison.Ordinal))
                    groupData["headercontent"] = HeaderHtml(newName);
            }
            changed = true;
        }
        else
        {
            var headed = groups?.FirstOrDefault(g => SameName(HeadingText(Header(g)), oldName));
            if (headed?["data"] is JsonObject headedData)
            {
                // Only the first heading's inner text is replaced, and its tags and attributes are
                // kept. The new name is HTML-encoded.
                headedData["headercontent"] = FirstHeading.Replace(Header(headed), m => m.Groups[1].Value + WebUtility.HtmlEncode(newName) + m.Groups[3].Value, 1);
                changed = true;
            }
        }
        return changed ? doc.ToJsonString() : json;
    }

    /// <summary>The plain words of the first heading in a group's header, or an empty string when there is none.</summary>
    public static string HeadingText(string? headerHtml)
    {
        if (string.IsNullOrWhiteSpace(headerHtml))
            return "";
        var match = FirstHeading.Match(headerHtml);
        if (!match.Success)
            return "";
        // Inner tags become spaces so words do not fuse: "<h2>Road <em>Works</em>&amp; more</h2>"
        // gives "Road Works & more".
        return Spaces.Replace(WebUtility.HtmlDecode(AnyTag.Replace(match.Groups[2].Value, " ")), " ").Trim();
    }

    /// <summary>
    /// The new name a draft gives the project by editing the heading of its group, matched to the published group by its
    /// <c>uuid</c>; <c>null</c> when the heading is unchanged, missing, too long or holds a brace.
    /// </summary>
    public static string? HeadingChange(string publishedJson, string draftJson, string projectName)
    {
        var name = (projectName ?? "").Trim();
        if (name.Length == 0)
            return null;
        var published = Groups(publishedJson)?.FirstOrDefault(g => SameName(HeadingText(Header(g)), name));
        if (published is null)
            return null;
        var id = Text(published["uuid"]);
        // A published group without a uuid cannot be matched, so the result is null. The uuids
        // compare case-insensitively.
        var draft = id.Length != 0 ? Groups(draftJson)?.FirstOrDefault(g => string.Equals(Text(g["uuid"]), id, StringComparison.OrdinalIgnoreCase)) : null;
        if (draft is null)
            return null;
        var heading = HeadingText(Header(draft));
        // The length is measured after whitespace is collapsed.
        if (heading.Length == 0 || heading.Length > MaxName || heading.IndexOfAny(new[] { '{', '}' }) >= 0)
            return null;
        // The comparison is ordinal, so a change of case alone counts as a new name.
        return string.Equals(heading, HeadingText(Header(published)), StringComparison.Ordinal) ? null : heading;
    }

    /// <summary>
    /// The dashboard with its marker widget's query set to the project's; the text unchanged when it is not a dashboard,
    /// has no marker widget, or already carries that query.
    /// </summary>
    public static string WithProject(string json, string name, string tag)
    {
        if (string.IsNullOrWhiteSpace(json))
            return json;
        JsonObject? doc;
        try
        {
            // Only JsonException is caught here.
            doc = JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return json;
        }
        var widget = (doc?["Widgets"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(w => string.Equals(Text(w["general"]?["title"]), ProjectWidgetTitle, StringComparison.OrdinalIgnoreCase));
        if (doc is null || widget is null)
            return json;
        var sql = MarkerSql(name, tag);
        // When the query is unchanged, the original string is returned, not a re-serialised copy.
        if (widget["data"] is JsonObject current && string.Equals(Text(current["sql"]), sql, StringComparison.Ordinal))
            return json;
        var widgetData = widget["data"] as JsonObject ?? (JsonObject)(widget["data"] = new JsonObject());
        widgetData["sql"] = sql;
        return doc.ToJsonString();
    }

    /// <summary>The note line for a project's new name.</summary>
    public static string NameChangeLine(string newName, string oldName) => $"Name: {newName} (was {oldName})";

    private static List<JsonObject>? Groups(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The result is null for blank or unparsable text, for a non-object, or when there is
            // no Groups array.
            return (JsonNode.Parse(json) as JsonObject)?["Groups"] is JsonArray groups ? groups.OfType<JsonObject>().ToList() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Header(JsonObject group) => Text(group["data"]?["headercontent"]);

    /// <summary>
    /// A number, object or array yields "" instead of throwing.
    /// </summary>
    private static string Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text ?? "" : "";

    private static bool SameName(string a, string b) =>
        a.Length > 0 && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The marker query: the project's name and its tag as literals, with single quotes doubled.
    /// </summary>
    private static string MarkerSql(string name, string tag) =>
        $"select {Literal(name)} as f_project, {Literal(tag)} as f_register_tag, {Literal(tag)} as f_actionalytic";

    /// <summary>The heading group's content: a heading carrying the project's name, marked by its class so a rename can
    /// find it again.</summary>
    private static string HeaderHtml(string name) =>
        "<h3 class=\"cv-project-title\" style=\"margin:2px 0 14px;font-weight:300\">" + WebUtility.HtmlEncode(name) + "</h3>";

    /// <summary>The reference for a project's tag: <c>PROJECT_</c> and the tag with every run of other characters than
    /// letters and digits made an underscore, cut to 56 characters.</summary>
    public static string ReferenceFor(string tag)
    {
        var sanitised = NotRefChar.Replace(tag ?? "", "_").Trim('_');
        // Leading and trailing underscores are trimmed; a tag with no letters or digits gives
        // "PROJECT_X". "road works/2" gives "PROJECT_road_works_2". Case is kept.
        var reference = "PROJECT_" + (sanitised.Length > 0 ? sanitised : "X");
        // The 8-character prefix leaves at most 48 characters for the tag.
        return reference.Length <= 56 ? reference : reference[..56];
    }

    private static bool TitleIs(JsonObject group, string title) =>
        string.Equals(group["general"]?["title"]?.GetValue<string>(), title, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null becomes ''. "it's" becomes 'it''s'.
    /// </summary>
    private static string Literal(string s) => "'" + (s ?? "").Replace("'", "''") + "'";
}
