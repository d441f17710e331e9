using System;
using System.Collections.Generic;
using System.Linq;

namespace Application.Common.Helper;

/// <summary>
/// Every public method looks the target up ignoring case. A null or unknown target yields empty
/// lists or no message, so nothing is required or defaulted for it.
/// </summary>
public static class ImportRequirements
{
    /// <summary>
    /// The fields a target import cannot run without. Every inner list must be
    /// covered, and an inner list is covered when any one of its fields is mapped.
    /// </summary>
    private static readonly Rule Device = new(
        Required: [["assetid"]],
        DefaultToday: [],
        Identity: ["assetid"],
        AssumedToday: ["heartbeat"]);
    /// <summary>
    /// User fills heartbeat with today when it is unmapped, whereas Device lists heartbeat as
    /// assumed-today, which adds a heartbeatassumed flag column.
    /// </summary>
    private static readonly Rule User = new(
        Required: [["userid"]],
        DefaultToday: ["heartbeat"],
        Identity: ["userid"]);

    /// <summary>
    /// Either the application name or its id, and always the version.
    /// </summary>
    private static readonly Rule Application = new(
        Required: [["applicationname", "applicationid"], ["version"]],
        DefaultToday: [],
        Identity: []);

    private static readonly Rule SerialLine = new(
        Required: [["serialnumber"]],
        DefaultToday: [],
        Identity: ["serialnumber"]);

    private static readonly Rule Peripheral = new(
        Required: [["site"], ["name"]],
        DefaultToday: ["scanneddate"],
        Identity: ["site", "name"]);

    private static readonly Rule StockOrder = new(
        Required: [["externalid"], ["site"], ["item"]],
        DefaultToday: [],
        Identity: ["externalid", "site", "item"]);

    /// <summary>
    /// A serial number or an asset id, plus category and site.
    /// </summary>
    private static readonly Rule StockLocal = new(
        Required: [["serialnumber", "assetid"], ["category"], ["site"]],
        DefaultToday: [],
        Identity: ["category"]);

    private static readonly Rule VisioActivity = new(
        Required: [["userprincipalname"], ["lastactivitydate"], ["useddesktop"], ["usedweb"]],
        DefaultToday: ["reportrefreshdate"],
        Identity: ["userprincipalname"]);

    private static readonly Rule ProjectActivity = new(
        Required: [["userprincipalname"], ["lastactivitydate"], ["visiteddesktop"], ["visitedweb"]],
        DefaultToday: ["reportrefreshdate"],
        Identity: ["userprincipalname"]);

    private static readonly Rule EntraDevice = new(
        Required: [["assetid"], ["enabled"], ["trusttype"], ["mdm"]],
        DefaultToday: [],
        Identity: ["assetid"]);

    /// <summary>
    /// Several targets share one rule object. Keys compare ignoring case, so an entry differing
    /// from an earlier one only in case replaces it through the indexer rather than throwing.
    /// </summary>
    private static readonly Dictionary<string, Rule> Rules = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Asset"] = Device,
        ["User"] = User,
        ["user_ad_combo"] = User,
        ["TMP_Asset"] = Device,
        ["TMP_Asset_AD"] = Device,
        ["TMP_Entra_Device"] = EntraDevice,
        ["TMP_User_AD"] = User,
        ["TMP_User_Entra"] = User,
        ["TMP_Application"] = Application,
        ["TMP_AppSummary"] = Application,
        ["TMP_Stock"] = SerialLine,
        ["TMP_Stock_Peripheral"] = Peripheral,
        ["TMP_Stock_Order"] = StockOrder,
        ["TMP_Stock_Local"] = StockLocal,
        ["TMP_Visio_Activity"] = VisioActivity,
        ["TMP_Project_Activity"] = ProjectActivity
    };

    /// <summary>
    /// Required: alternative sets that must each be covered. DefaultToday: columns the import fills with today when not mapped.
    /// Identity: columns that say which row an upload is about. AssumedToday: columns whose value is assumed to be today and get an assumed flag beside them.
    /// </summary>
    private sealed record Rule(string[][] Required, string[] DefaultToday, string[] Identity, string[] AssumedToday = null);

    /// <summary>
    /// Returns, in rule order, each alternative set cut down to the fields the target has, in the
    /// rule's lower-case spelling. A set with none of its fields in the target is dropped, so it is
    /// not demanded. Application against [ApplicationId, Version] gives [[applicationid],
    /// [version]].
    /// </summary>
    public static List<List<string>> RequiredFields(string target, IEnumerable<string> targetColumns)
    {
        // The null check comes first because a Dictionary lookup throws on a null key.
        if (target == null || !Rules.TryGetValue(target, out var rule)) return new List<List<string>>();
        var have = new HashSet<string>(targetColumns, StringComparer.OrdinalIgnoreCase);
        return rule.Required
            .Select(alts => alts.Where(have.Contains).ToList())
            .Where(alts => alts.Count > 0)
            .ToList();
    }

    /// <summary>Per target, the columns the import can fill in today when they are not mapped.</summary>
    public static List<string> DefaultTodayColumns(string target, IEnumerable<string> targetColumns)
    {
        if (target == null || !Rules.TryGetValue(target, out var rule)) return new List<string>();
        var have = new HashSet<string>(targetColumns, StringComparer.OrdinalIgnoreCase);
        return rule.DefaultToday.Where(have.Contains).ToList();
    }

    /// <summary>The columns that say WHICH row an upload is about, in rule order, spelled as the target has them.</summary>
    public static List<string> IdentityColumns(string target, IEnumerable<string> targetColumns)
    {
        // Columns are picked from the target list, so the result uses the target's spelling. An
        // identity field the target lacks gives null from FirstOrDefault, and OfType drops it.
        if (target == null || !Rules.TryGetValue(target, out var rule)) return new List<string>();
        var cols = targetColumns.ToList();
        return rule.Identity
            .Select(id => cols.FirstOrDefault(c => c.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .OfType<string>()
            .ToList();
    }

    /// <summary>The default-today columns of a target that the mapping leaves unmapped.</summary>
    public static List<string> UnmappedDefaults(string target, IEnumerable<string> targetColumns, IEnumerable<string> mappedColumns)
    {
        var mapped = new HashSet<string>(mappedColumns, StringComparer.OrdinalIgnoreCase);
        return DefaultTodayColumns(target, targetColumns)
            .Where(c => !mapped.Contains(c))
            .ToList();
    }

    /// <summary>The assumed-today columns a target has among the given columns.</summary>
    public static List<string> AssumedTodayColumns(string target, IEnumerable<string> targetColumns)
    {
        // Only Device sets AssumedToday; the other rules leave it null.
        if (target == null || !Rules.TryGetValue(target, out var rule) || rule.AssumedToday == null) return new List<string>();
        var have = new HashSet<string>(targetColumns, StringComparer.OrdinalIgnoreCase);
        return rule.AssumedToday.Where(have.Contains).ToList();
    }

    /// <summary>
    /// The <c>{column}assumed</c> flag column that goes beside an assumed column, lower-cased.
    /// </summary>
    public static string AssumedFlagColumn(string column) => column.ToLowerInvariant() + "assumed";

    /// <summary>
    /// The flag columns a target takes that never appear as mapped fields, one per assumed-today column.
    /// </summary>
    public static List<string> SystemSetColumns(string target)
    {
        if (target == null || !Rules.TryGetValue(target, out var rule) || rule.AssumedToday == null) return new List<string>();
        // Unlike AssumedTodayColumns, this is not filtered by the target's columns: Device always
        // gives ["heartbeatassumed"].
        return rule.AssumedToday.Select(AssumedFlagColumn).ToList();
    }

    /// <summary>The reason a save is refused, or null when it is fine.</summary>
    public static string MissingMessage(string target, IEnumerable<string> targetColumns, IEnumerable<string> mappedColumns)
    {
        var mapped = new HashSet<string>(mappedColumns, StringComparer.OrdinalIgnoreCase);
        // A set counts as missing only when none of its alternatives is mapped, and then shows as
        // "applicationname or applicationid". Sets the target lacks were already dropped, so they
        // never block a save.
        var missing = RequiredFields(target, targetColumns)
            .Where(alts => !alts.Any(mapped.Contains))
            .Select(alts => string.Join(" or ", alts))
            .ToList();
        return missing.Count == 0
            ? null
            : "Map a column to " + string.Join(", ", missing) + " before loading. " +
              (missing.Count == 1 ? "It is required." : "They are required.");
    }
}
