using System.Text.RegularExpressions;

namespace Application.Dashboards;

/// <summary>The closed lists and ranges a dashboard's look is validated against.</summary>
public static partial class DashboardLook
{
    /// <summary>
    /// '#' followed by exactly 3 or 6 hex digits: "#0af" and "#00AAff" pass, while "#0aff" and
    /// forms with alpha do not.
    /// </summary>
    [GeneratedRegex("^#([0-9a-fA-F]{3}|[0-9a-fA-F]{6})$")]
    private static partial Regex Hex();

    /// <summary>The most colours an item keeps.</summary>
    public const int MaxColours = 20;

    public static readonly string[] AxisLabels = ["wrap", "angle"];
    public static readonly string[] TitleSizes = ["S", "L"];

    public static readonly string[] TitleAligns = ["center", "right"];

    /// <summary>The accepted label-size range.</summary>
    public const int MinLabelSize = 8;
    public const int MaxLabelSize = 24;

    public static string? Colour(string? value)
    {
        string? v = value?.Trim();
        // The trimmed value is returned with its case kept.
        return string.IsNullOrEmpty(v) || !Hex().IsMatch(v) ? null : v;
    }

    /// <summary>Every entry that is a hex colour, capped at <see cref="MaxColours"/> - null when none are.</summary>
    public static List<string> Colours(IEnumerable<string?> values)
    {
        // Invalid entries are dropped before the cap, so up to MaxColours valid colours survive,
        // in input order; a null list counts as empty.
        List<string> cleaned = [.. (values ?? []).Select(Colour).OfType<string>().Take(MaxColours)];
        return cleaned.Count == 0 ? null! : cleaned;
    }

    /// <summary>The allowed value that matches, ignoring case and surrounding spaces; null when none does.</summary>
    public static string? OneOf(string? value, IEnumerable<string> allowed)
    {
        string? v = value?.Trim();
        // Returns the allowed list's own spelling, so " Center " gives "center".
        return allowed.FirstOrDefault(a => string.Equals(a, v, StringComparison.OrdinalIgnoreCase));
    }

    public static int? LabelSize(int value)
    {
        // Both bounds are inclusive: 8 and 24 pass, 7 and 25 give null.
        return value < MinLabelSize || value > MaxLabelSize ? null : value;
    }
}
