using System.Text.RegularExpressions;

namespace Application.Release;

/// <summary>Names one <b>version line</b>, the unit that tells one release of the API apart from the next.</summary>
/// <remarks>
/// Here that line is the <b>major</b> version of a semantic version.
/// </remarks>
public static class ReleaseLine
{
    /// <summary>The line a build from this source ships as.</summary>
    public const int Current = 2;

    /// <summary>
    /// Only one trailing suffix is removed: "orders-v1" gives "orders-v2", and "orders" also gives
    /// "orders-v2".
    /// </summary>
    private static readonly Regex LineSuffix = new("-v\\d+$", RegexOptions.CultureInvariant);
    private static readonly Regex SemVer = new(@"^v?(?<major>\d+)\.\d+\.\d+\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// The channel for the current line: the configured base name (or <paramref name="fallback"/> when none is configured),
    /// with any trailing <c>-v{line}</c> suffix stripped, so that <c>-v1-v2</c> is never spliced onto it, followed by
    /// <c>-v{Current}</c>.
    /// </summary>
    public static string Channel(string? configured, string fallback)
    {
        // A blank or whitespace-only setting falls back; the fallback itself is not trimmed.
        var baseName = string.IsNullOrWhiteSpace(configured) ? fallback : configured.Trim();
        return $"{LineSuffix.Replace(baseName, "")}-v{Current}";
    }

    /// <summary>The line a semantic version belongs to, or <c>1</c> for one it cannot be read from or whose major version is
    /// outside 2 to 9.</summary>
    public static int LineOfVersion(string version)
    {
        var match = SemVer.Match((version ?? "").Trim());
        // "v3.1.0" gives 3; "1.4.2", "10.0.0" and "2.0.0-beta" all give 1, since \z rejects any
        // suffix.
        return !match.Success || !int.TryParse(match.Groups["major"].Value, out var major) || major is < 2 or > 9 ? 1 : major;
    }
}
