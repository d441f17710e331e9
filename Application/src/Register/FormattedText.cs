using System.Net;
using System.Text.RegularExpressions;

namespace Application.Register;

/// <summary>
/// Works out what the words behind a text's markup are, for anywhere the text has to be said whole.
/// </summary>
/// <remarks>
/// <b>Only markup of that shape is taken as markup</b>: <c>&lt;</c>, then a letter, <c>!</c> or <c>/</c>, then up to the
/// closing <c>&gt;</c>, so a text without such a tag is only trimmed.
/// </remarks>
public static class FormattedText
{
    private const RegexOptions Ci = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    private static readonly Regex AnyTag = new(@"<[a-z!/][^>]*>", Ci);
    /// <summary>
    /// Scripts and styles go first, with their contents, so the later tag strip cannot leave their
    /// code behind as text.
    /// </summary>
    private static readonly Regex Hidden = new(@"<(script|style)\b[^>]*>.*?</\1\s*>", Ci | RegexOptions.Singleline);
    private static readonly Regex LineBreak = new(@"<br\b[^>]*>", Ci);
    private static readonly Regex ListItem = new(@"<li\b[^>]*>", Ci);
    private static readonly Regex BlockStart = new(@"<(p|div|ul|ol|h[1-6]|blockquote)\b[^>]*>", Ci);
    private static readonly Regex LineEndGap = new(@"[ \t\xA0]+\n", RegexOptions.CultureInvariant);
    private static readonly Regex BlankLines = new(@"\n{3,}", RegexOptions.CultureInvariant);

    /// <summary>Whether the text carries markup.</summary>
    public static bool IsHtml(string? text) => text is not null && AnyTag.IsMatch(text);

    /// <summary>
    /// The words behind the markup: tags dropped, entities decoded, list items on lines of their own, and scripts and
    /// styles kept out of the result.
    /// </summary>
    public static string ToPlain(string? text)
    {
        var s = text ?? "";
        // Text without a tag is only trimmed, so its entities stay encoded.
        if (!IsHtml(s))
            return s.Trim();
        s = Hidden.Replace(s, "");
        // Breaks, list items and block starts become newlines before every tag is stripped.
        // "<p>a</p><p>b</p>" ends as "a\nb".
        s = LineBreak.Replace(s, "\n");
        s = ListItem.Replace(s, "\n- ");
        s = BlockStart.Replace(s, "\n");
        s = AnyTag.Replace(s, "");
        // Decoding comes after the strip, so "&lt;b&gt;" survives as the text "<b>".
        s = WebUtility.HtmlDecode(s).Replace("\r\n", "\n");
        // \xA0 is included because a decoded &nbsp; becomes that character.
        s = LineEndGap.Replace(s, "\n");
        s = BlankLines.Replace(s, "\n\n");
        return s.Trim();
    }
}
