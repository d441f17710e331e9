using System.Text.RegularExpressions;

namespace Application.AppGroups;

/// <summary>
/// The name and term rules for making an app group from one application. The preview and the
/// create both apply them, so the two buttons agree.
/// </summary>
public static class AppGroupFromApplicationRules
{
    /// <summary>What CheckName answers for a blank name.</summary>
    public const string NameNeeded = "Enter a name for the app group.";

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The application's name with its version taken out, for example "Acme Viewer 2.4 (x64)"
    /// with version "2.4" gives "Acme Viewer (x64)". The whole name is kept when taking the version
    /// out would leave nothing.
    /// </summary>
    public static string SuggestName(string name, string version)
    {
        var full = Collapse(name);
        var v = (version ?? "").Trim();
        if (v.Length == 0) return full;

        // The last place the version stands as a word of its own, with any "v", "ver" or "version"
        // just before it; "2.4" is not taken out of "12.4" or "2.40".
        var found = Regex.Matches(full,
            @"(?<![\p{L}\p{N}.])(?:v|ver\.?\s?|version\s)?" + Regex.Escape(v) + @"(?![\p{L}\p{N}]|\.\p{N})",
            RegexOptions.IgnoreCase);
        // At 0 the name is only the version or starts with it; that is left as it is.
        if (found.Count == 0 || found[^1].Index == 0) return full;

        var last = found[^1];
        var rest = full.Remove(last.Index, last.Length);
        // Brackets the version sat in alone.
        rest = Regex.Replace(rest, @"[\(\[]\s*[\)\]]", " ");
        rest = Collapse(rest).Trim(' ', '-', '_', '.', ',', ':', ';', '/');
        return rest.Length > 0 ? rest : full;
    }

    /// <summary>
    /// Returns a message when the name cannot be used, else null. cleanName is the name trimmed,
    /// with every run of white space made one space; that is the spelling that gets stored.
    /// </summary>
    public static string? CheckName(string? name, out string cleanName)
    {
        cleanName = Collapse(name);
        return cleanName.Length == 0 ? NameNeeded : null;
    }

    /// <summary>
    /// The term trimmed at both ends (a leading space would never match), null as "". Inner spaces
    /// stay, since the term is matched inside application ids as typed.
    /// </summary>
    public static string CleanTerm(string? term) => (term ?? "").Trim();

    private static string Collapse(string? text) => Spaces.Replace(text ?? "", " ").Trim();
}
