using System.Text.RegularExpressions;

namespace Application.Common.Helper;

/// <summary>
/// Turns values into text a spreadsheet will show as it is. Values may come from untrusted
/// sources - an HTML fragment from a description column, a value a user typed - so a cell is
/// guarded against opening as a formula: a text beginning with a tab, carriage return, '+', '='
/// or '@' gets a leading apostrophe, as does one beginning with '-' that is not a number and holds
/// a character a formula would use. Cells are quoted where CSV needs it.
/// </summary>
public static class CsvText
{
   private static readonly Regex Tag = new(@"<\s*/?\s*[a-zA-Z][^>]*>", RegexOptions.Compiled);
   private static readonly Regex BreakTag = new(@"<\s*(br|/li|/p|/div|/tr)\s*/?\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
   private static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);

   /// <summary>A value rendered as one guarded, quoted CSV cell.</summary>
   public static string Cell(object? value) => Quote(Guard(Text(value)));

   /// <summary>A label - a sheet, a column - as one guarded, quoted CSV cell.</summary>
   public static string Heading(string? heading) => Quote(Guard(heading ?? ""));

   /// <summary>A value as the text a spreadsheet will show.</summary>
   public static string Text(object? value)
   {
      // Invariant culture keeps output the same on any machine. A DateTime at midnight is shown as
      // a date only.
      var s = value switch
      {
         null or DBNull => "",
         DateTime d => d.TimeOfDay == TimeSpan.Zero
            ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
         DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
         DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
         bool b => b ? "True" : "False",
         IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
         _ => value.ToString() ?? "",
      };

      // HTML fragments: line-breaking tags become "; ", other tags a space, entities are decoded
      // and runs of spaces collapse.
      if (s.IndexOf('<') >= 0 && Tag.IsMatch(s))
      {
         // Break tags must be replaced before the general tag pattern runs, or they would become
         // plain spaces.
         s = BreakTag.Replace(s, "; ");
         // Entities are decoded only after tags are stripped. An encoded "&lt;b&gt;" therefore
         // survives as visible text.
         s = System.Net.WebUtility.HtmlDecode(Tag.Replace(s, " "));
         // Trimming ';' removes separators left by leading or trailing break tags, so "a<br>" ends
         // as "a".
         s = Spaces.Replace(s, " ").Trim().Trim(';').Trim();
      }
      return s;
   }

   private static string Guard(string s)
   {
      if (s.Length == 0) return s;

      // \t and \r are spreadsheet formula triggers as well.
      var risky = s[0] is '\t' or '\r' or '+' or '=' or '@'
         // A leading '-' is guarded only when the value is not a number and holds a character
         // a formula would use.
         || (s[0] == '-' && !double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
            && s.IndexOfAny(['(', '!', '|', '=', '+']) >= 0);
      return risky ? "'" + s : s;
   }

   private static string Quote(string s)
   {
      // A cell with a leading or trailing space is quoted too; an empty cell stays bare. Guard
      // runs before this, so the apostrophe ends up inside the quotes.
      if (s.IndexOfAny([',', '"', '\r', '\n']) < 0
         && (s.Length == 0 || (s[0] != ' ' && s[^1] != ' ')))
         return s;

      return "\"" + s.Replace("\"", "\"\"") + "\"";
   }
}
