using System;
using System.Collections.Generic;
using System.Linq;
using Application.Dtos;

namespace Application.Common.Helper;

/// Keeps only the rows of an uploaded file that match a filter definition: for
/// each rule, a column and the values ticked for it.
///
/// Rules across distinct columns combine with AND (the second column narrows
/// instead of redefining the first) and ticked values within one column with OR.
/// A rule's mode decides how a cell is read: emailDomain takes the part after the
/// last '@' before a value is recorded or matched.
public static class ImportRowFilter
{
    public const string ModeValue = "value";
    public const string ModeEmailDomain = "emailDomain";

    /// The picker ships at most this many distinct values per column; a column
    /// past the cap reports TooMany instead of a checklist.
    public const int MaxValuesPerColumn = 1000;

    /// Bounds the work Apply does per row.
    public const int MaxRules = 10;

    /// Share of a column's filled cells that look like email addresses for its
    /// domain breakdown to be offered.
    private const double EmailLikeShare = 0.8;

    public static bool HasRules(ImportRowFilterDto filter) =>
        filter?.Rules is { Count: > 0 };

    /// The canonical form a cell takes for a given mode: the trimmed, lower-cased value
    /// for ModeValue, the trimmed, lower-cased domain part after the last '@' for
    /// ModeEmailDomain. A cell with no '@' contributes an empty key, so it never
    /// matches an emailDomain rule's ticked values.
    public static string Key(string cell, string mode)
    {
        var s = (cell ?? "").Trim();
        if (string.Equals(mode, ModeEmailDomain, StringComparison.OrdinalIgnoreCase))
        {
            var at = s.LastIndexOf('@');
            s = at < 0 ? "" : s[(at + 1)..].Trim();
        }
        return s.ToLowerInvariant();
    }

    /// Why a definition cannot be applied to a file's columns, or null when every
    /// rule names a present column and at least one ticked value.
    public static string Validate(ImportRowFilterDto filter, IReadOnlyList<string> headers)
    {
        if (!HasRules(filter)) return null;

        if (filter.Rules.Count > MaxRules)
            return $"A filter can hold at most {MaxRules} columns.";

        foreach (var rule in filter.Rules)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.Header))
                return "A filter rule names no column.";
            if (!IsKnownMode(rule.Mode))
                return $"The filter on {rule.Header} has an unknown match '{rule.Mode}'.";
            if (IndexOf(headers, rule.Header) < 0)
                return $"The filter uses the column {rule.Header}, which this file does not have. " +
                       "Remove that filter or choose a file with the column.";
            // A rule with no ticked values would match no cell, and under AND, Apply would then
            // remove every row.
            if (rule.Values == null || rule.Values.Count == 0)
                return $"The filter on {rule.Header} has no values ticked.";
        }
        return null;
    }

    /// AND across rules, OR within a rule. The kept rows keep their file order.
    /// Returns the number removed.
    public static int Apply(ImportRowFilterDto filter, IReadOnlyList<string> headers, List<List<string>> rows)
    {
        // An invalid definition removes nothing and returns 0, the same result as a filter every
        // row passes. Only Validate tells the two apart.
        if (!HasRules(filter) || Validate(filter, headers) != null) return 0;

        // Ticked values are keyed as plain values even for emailDomain rules, so they must already
        // be domains, as CountValues' Domains list gives them. A ticked full address never
        // matches.
        var compiled = filter.Rules
            .Select(r => (Idx: IndexOf(headers, r.Header), r.Mode, Values: new HashSet<string>(
                r.Values.Select(v => Key(v, ModeValue)), StringComparer.Ordinal)))
            .ToList();

        // A row too short for a rule's column reads that cell as blank.
        return rows.RemoveAll(row => !compiled.All(c =>
            c.Values.Contains(Key(Cell(row, c.Idx), c.Mode))));
    }

    /// Per-column distinct values and counts for the picker. Values come back most
    /// frequent first, counted on the same key the filter matches on. A header the
    /// file repeats gets one set, from its first occurrence.
    public static List<ImportFilterColumnDto> CountValues(IReadOnlyList<string> headers, IReadOnlyList<List<string>> rows)
    {
        var counters = new List<ColumnCounter>();
        // Headers that differ only in case share one counter, taken from the first. Surrounding
        // spaces are not trimmed here, unlike in IndexOf.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < headers.Count; i++)
        {
            var header = headers[i] ?? "";
            if (seen.Add(header)) counters.Add(new ColumnCounter(header, i));
        }

        foreach (var row in rows)
            foreach (var c in counters)
                c.Add(Cell(row, c.Index));

        return counters.Select(c => c.ToDto()).ToList();
    }

    /// A sentence of the rows a definition keeps. Blank values read as "blank".
    public static string Describe(ImportRowFilterDto filter)
    {
        if (!HasRules(filter)) return "";
        return string.Join("; ", filter.Rules.Select(r =>
        {
            var shown = r.Values
                .Select(v => v.Trim().Length == 0 ? "blank" : v.Trim())
                .ToList();
            // More than three values are shortened, so five ticked values read as "a, b, c or 2
            // more".
            var tail = shown.Count <= 3
                ? string.Join(" or ", shown)
                : $"{string.Join(", ", shown.Take(3))} or {shown.Count - 3} more";
            return string.Equals(r.Mode, ModeEmailDomain, StringComparison.OrdinalIgnoreCase)
                ? $"the email domain of {r.Header} is {tail}"
                : $"{r.Header} is {tail}";
        }));
    }

    private static bool IsKnownMode(string mode) =>
        string.Equals(mode, ModeValue, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mode, ModeEmailDomain, StringComparison.OrdinalIgnoreCase);

    /// Trimmed, case-insensitive - the file's own header (" Serial number " included)
    /// is the one worth matching against, not a canonical spelling.
    private static int IndexOf(IReadOnlyList<string> headers, string header)
    {
        var want = header.Trim();
        for (var i = 0; i < headers.Count; i++)
            if (string.Equals((headers[i] ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    private static string Cell(List<string> row, int index) =>
        index >= 0 && index < row.Count ? (row[index] ?? "") : "";

    /// Cheap test for whether a cell looks like an email address, which decides
    /// whether a column's domain breakdown is worth offering.
    private static bool LooksLikeEmail(string s)
    {
        var at = s.LastIndexOf('@');
        // The '@' must be neither first nor last, and the cell must hold no space: "a@b" passes,
        // "@b" and "a b@c" do not.
        return at > 0 && at < s.Length - 1 && s.IndexOf(' ') < 0;
    }

    /// Distinct values and email domains of one column, each with a hard cap of
    /// MaxValuesPerColumn distinct values past which the column reports TooMany.
    private sealed class ColumnCounter
    {
        public int Index { get; }

        public ColumnCounter(string header, int index)
        {
            Header = header;
            Index = index;
            _values = new ValueCounter();
            _domains = new ValueCounter();
        }

        public void Add(string raw)
        {
            var cell = raw.Trim();
            // Blank cells are counted under the "" key before the early return, so the picker can
            // offer blank. They stay out of the filled count behind the email share.
            _values.Add(Key(cell, ModeValue), cell);
            if (cell.Length == 0) return;

            _filled++;
            if (LooksLikeEmail(cell)) _emails++;

            var domain = Key(cell, ModeEmailDomain);
            if (domain.Length > 0) _domains.Add(domain, domain);
        }

        public ImportFilterColumnDto ToDto()
        {
            // At least 80% of filled cells must look like email: 8 of 10 qualifies, 7 of 10 does
            // not. A column with no filled cells never does.
            var emailLike = _filled > 0 && _emails >= _filled * EmailLikeShare;
            return new ImportFilterColumnDto
            {
                Header = Header,
                DistinctCount = _values.Distinct,
                TooMany = _values.TooMany,
                Values = _values.TooMany ? new List<ImportFilterValueDto>() : _values.Ordered(),
                EmailLike = emailLike,
                DomainsTooMany = emailLike && _domains.TooMany,
                Domains = emailLike && !_domains.TooMany ? _domains.Ordered() : new List<ImportFilterValueDto>(),
            };
        }

        private string Header;
        private readonly ValueCounter _values;
        private readonly ValueCounter _domains;
        private int _filled;
        private int _emails;
    }

    /// Counts per key with the first display text seen; once the cap is passed the
    /// map is dropped and only TooMany is reported.
    private sealed class ValueCounter
    {
        private Dictionary<string, (string Display, int Count)> _counts = new(StringComparer.Ordinal);

        public bool TooMany => _counts == null;

        public int Distinct { get; private set; }

        public void Add(string key, string display)
        {
            if (_counts == null) return;
            if (_counts.TryGetValue(key, out var hit))
            {
                // The display text stays the first spelling seen: "Yes" then "YES" shows as "Yes"
                // with count 2.
                _counts[key] = (hit.Display, hit.Count + 1);
                return;
            }
            // Distinct is counted before the cap check and frozen afterwards, so DistinctCount
            // reads MaxValuesPerColumn + 1 (1001) whenever TooMany is set, not the column's true
            // count.
            Distinct++;
            if (_counts.Count >= MaxValuesPerColumn) { _counts = null; return; }
            _counts[key] = (display, 1);
        }

        public List<ImportFilterValueDto> Ordered() =>
            (_counts ?? new Dictionary<string, (string Display, int Count)>())
                .OrderByDescending(kv => kv.Value.Count)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => new ImportFilterValueDto { Value = kv.Value.Display, Count = kv.Value.Count })
                .ToList();
    }
}
