namespace Application.Common.Helper;

/// <summary>
/// Is the sheet column we were handed the same field as a candidate column in the compared
/// source? Lets checks notice a renamed column across feed updates by comparing the previous
/// feed's headers with the new ones.
///
/// A confidence is a fuzzy score from 0 to 99; only names that are equal once normalised score 100.
/// </summary>
public static class ColumnMatcher
{
   /// <summary>A match this confident (0-99) is presented as a suggestion.</summary>
   public const int SuggestFloor = 65;

   /// <summary>Below this a candidate is not shown as an alternative either.</summary>
   public const int AlternativeFloor = 30;

   /// <summary>
   /// When one normalised name contains the other whole, the contained name is at least three
   /// characters long and at least this share of the longer one, the pair scores no lower than
   /// 0.7 + 0.3 × that share before token scoring is added.
   /// </summary>
   private const double ContainmentMinRatio = 0.5;

   /// <summary>Best candidates for [header], most to least confident, capped at [max].</summary>
   public static List<Match> Rank(string header, IEnumerable<Candidate> candidates, int max = 6)
   {
      var matches = new List<Match>();
      foreach (var c in candidates)
      {
         if (string.IsNullOrWhiteSpace(c.Column)) continue;

         // A field with an alias counts as that alias too; the better of the two scores is kept.
         var score = Score(header, c.Column);
         // An alias equal to the column apart from case would normalise the same, so it is not
         // scored twice.
         if (!string.IsNullOrWhiteSpace(c.Alias) && !c.Alias.Equals(c.Column, StringComparison.OrdinalIgnoreCase))
            score = Math.Max(score, Score(header, c.Alias));

         // Candidates below AlternativeFloor are dropped before ranking.
         if (score >= AlternativeFloor)
            matches.Add(new Match(c.Column, score));
      }

      // Ties are ordered by column name, ignoring case, so equal scores come out in a stable
      // order.
      return [.. matches
         .OrderByDescending(m => m.Confidence)
         .ThenBy(m => m.Column, StringComparer.OrdinalIgnoreCase)
         .Take(max)];
   }

   /// <summary>
   /// Confidence that [a] and [b] are the same field: 100 when both are equal once normalised,
   /// otherwise 0-99, blending Jaro-Winkler similarity of the normalised names with a token score.
   /// </summary>
   public static int Score(string a, string b)
   {
      var na = Normalise(a);
      var nb = Normalise(b);
      // A name made only of punctuation or spaces normalises to empty and scores 0. This also
      // keeps the ratio below from dividing by zero.
      if (na.Length == 0 || nb.Length == 0) return 0;
      if (na == nb) return 100;

      var jw = JaroWinkler(na, nb);
      var (shorter, longer) = na.Length <= nb.Length ? (na, nb) : (nb, na);
      var ratio = (double)shorter.Length / longer.Length;
      // Containment raises the floor. For "amount" inside "amountdue" the ratio is 6/9 ≈ 0.67, so
      // jw is at least 0.7 + 0.2 = 0.9.
      if (shorter.Length >= 3 && ratio >= ContainmentMinRatio && longer.Contains(shorter, StringComparison.Ordinal))
         jw = Math.Max(jw, 0.7 + 0.3 * ratio);

      var token = TokenScore(a, b, na, nb);
      // Only names equal once normalised reach 100; anything else is capped at 99. For example, jw
      // 0.9 and token 0.5 give 100 × (0.54 + 0.2) = 74.
      return Math.Clamp((int)Math.Round(100 * (0.6 * jw + 0.4 * token)), 0, 99);
   }

   public static string Normalise(string? s)
   {
      if (string.IsNullOrEmpty(s)) return "";
      var sb = new System.Text.StringBuilder(s.Length);
      foreach (var ch in s)
         if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
      return sb.ToString();
   }

   /// <summary>Word tokens of an identifier, split on case, digits and separators.</summary>
   public static List<string> Tokens(string? s)
   {
      var tokens = new List<string>();
      if (string.IsNullOrEmpty(s)) return tokens;

      var cur = new System.Text.StringBuilder();
      void Flush()
      {
         if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); }
      }

      var prev = '\0';
      foreach (var ch in s)
      {
         if (!char.IsLetterOrDigit(ch))
         {
            Flush();
            // Resetting prev means a separator never causes a case or digit split against the
            // previous token.
            prev = '\0';
            continue;
         }
         // A token splits where a lower-case letter is followed by an upper-case one, or where
         // digits and non-digits meet. So "OrderID2" gives "order", "id", "2", and "ID" stays one
         // token.
         if (cur.Length > 0 && (char.IsUpper(ch) && char.IsLower(prev) || char.IsDigit(ch) != char.IsDigit(prev)))
            Flush();
         cur.Append(char.ToLowerInvariant(ch));
         prev = ch;
      }
      Flush();
      return tokens;
   }

   /// <summary>
   /// Sorensen-Dice over the distinct tokens of both names, floored by a coverage reading: how much
   /// of one name's tokens recur inside the other's normalised form, weighted by the share of that
   /// other name the shared letters account for.
   /// </summary>
   private static double TokenScore(string a, string b, string na, string nb)
   {
      // Repeated tokens count once.
      List<string> ta = [.. Tokens(a).Distinct(StringComparer.Ordinal)];
      List<string> tb = [.. Tokens(b).Distinct(StringComparer.Ordinal)];

      double dice = 0;
      if (ta.Count > 0 && tb.Count > 0)
      {
         var setB = new HashSet<string>(tb, StringComparer.Ordinal);
         var shared = ta.Count(setB.Contains);
         dice = 2.0 * shared / (ta.Count + tb.Count);
      }
      return Math.Max(dice, Math.Max(Coverage(ta, nb), Coverage(tb, na)));
   }

   private static double Coverage(List<string> tokens, string norm)
   {
      if (norm.Length == 0) return 0;
      int common = 0, total = 0;
      foreach (var t in tokens)
      {
         if (t.Length < 3) continue; // Tokens shorter than three letters read inside almost anything.
         total += t.Length;
         if (norm.Contains(t, StringComparison.Ordinal)) common += t.Length;
      }
      // With no token of three or more letters, or none recurring, coverage is 0.
      if (common == 0 || total == 0) return 0;
      var tokenCover = (double)common / total;
      // The coverage is weighted by how much of the other name the shared letters fill. For
      // "customer" against "customernumber" that is 8/14 ≈ 0.57, even though the token fully
      // recurs.
      var smaller = Math.Min(1, (double)common / norm.Length);
      return tokenCover * smaller;
   }

   /// <summary>Jaro-Winkler similarity, 0-1.</summary>
   private static double JaroWinkler(string s1, string s2)
   {
      var j = Jaro(s1, s2);
      int prefix = 0;
      // The common prefix is capped at four characters with a 0.1 scale, which keeps the result at
      // or below 1.
      for (int i = 0; i < Math.Min(4, Math.Min(s1.Length, s2.Length)); i++)
      {
         if (s1[i] != s2[i]) break;
         prefix++;
      }
      return j + prefix * 0.1 * (1 - j);
   }

   private static double Jaro(string s1, string s2)
   {
      if (s1.Length == 0 && s2.Length == 0) return 1;
      if (s1.Length == 0 || s2.Length == 0) return 0;

      // For one-letter names, length/2 − 1 is −1, so the window is clamped to 0.
      int window = Math.Max(0, Math.Max(s1.Length, s2.Length) / 2 - 1);
      var m1 = new bool[s1.Length];
      var m2 = new bool[s2.Length];
      int matches = 0;

      for (int i = 0; i < s1.Length; i++)
      {
         int lo = Math.Max(0, i - window), hi = Math.Min(s2.Length - 1, i + window);
         for (int j = lo; j <= hi; j++)
         {
            if (m2[j] || s1[i] != s2[j]) continue;
            m1[i] = true; m2[j] = true; matches++;
            break;
         }
      }
      if (matches == 0) return 0;

      int transpositions = 0, k = 0;
      for (int i = 0; i < s1.Length; i++)
      {
         if (!m1[i]) continue;
         while (!m2[k]) k++;
         if (s1[i] != s2[k]) transpositions++;
         k++;
      }

      double mf = matches;
      // Each swapped pair shows up twice in the scan, so half the count is used.
      return (mf / s1.Length + mf / s2.Length + (mf - transpositions / 2.0) / mf) / 3.0;
   }

   /// <summary>A field considered for matching, with an optional alias it also goes by.</summary>
   public sealed record Candidate(string Column, string? Alias);

   /// <summary>A candidate column and how confident it is the same field.</summary>
   public sealed record Match(string Column, int Confidence);
}
