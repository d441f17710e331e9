using Application.Common.Helper;
using Application.Dtos;

namespace Persistence.Mappings.UploadMappings;

/// <summary>
/// The mapping step's starting point: the target columns on offer, and for each file header the column
/// it most likely feeds — an exact alias first, else the best <see cref="ColumnMatcher"/> match.
/// </summary>
internal static class MappingSuggestionBuilder
{
    public static (List<UploadTargetColumnDto> TargetColumns, List<HeaderMappingSuggestionDto> HeaderMappings) Build(
        List<string> headers,
        List<List<string>> sampleRows,
        List<string> orderedCols,
        IReadOnlyDictionary<string, string> colTypes,
        IReadOnlyDictionary<string, string> aliasMap,
        IReadOnlyDictionary<string, string> fieldAlias,
        IReadOnlyDictionary<string, string>? preset,
        IReadOnlySet<string>? ignoreHeaders = null,
        IReadOnlySet<string>? notOffered = null,
        IReadOnlyDictionary<string, string>? displayNames = null)
    {
        var targets = orderedCols
            .Where(c => notOffered is null || !notOffered.Contains(c))
            .Select(c => new UploadTargetColumnDto
            {
                Column = c,
                Type = colTypes.GetValueOrDefault(c) ?? "text",
                DisplayName = displayNames?.GetValueOrDefault(c) ?? c,
            })
            .ToList();
        var offered = new HashSet<string>(targets.Select(t => t.Column), StringComparer.OrdinalIgnoreCase);
        var candidates = targets
            .Select(t => new ColumnMatcher.Candidate(t.Column, fieldAlias.GetValueOrDefault(t.Column) ?? t.DisplayName))
            .ToList();

        var mappings = headers.Select(h => new HeaderMappingSuggestionDto { Header = h ?? "" }).ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Pass 1: a preset choice, else an exact alias; each target column is suggested once.
        foreach (var m in mappings)
        {
            var header = m.Header.Trim();
            if (header.Length == 0) continue;
            if (ignoreHeaders?.Contains(header) == true) { m.Ignored = true; continue; }
            if ((preset?.TryGetValue(header, out var col) == true || aliasMap.TryGetValue(header, out col))
                && offered.Contains(col!) && used.Add(col!))
            {
                m.Column = col!;
                m.Confidence = 100;
            }
        }

        // Pass 2: fuzzy matches for the rest, confident enough and not yet taken.
        foreach (var m in mappings.Where(m => !m.Ignored && m.Column.Length == 0 && m.Header.Trim().Length > 0))
        {
            var ranked = ColumnMatcher.Rank(m.Header, candidates);
            var best = ranked.FirstOrDefault(r => r.Confidence >= ColumnMatcher.SuggestFloor && !used.Contains(r.Column));
            if (best is not null && used.Add(best.Column))
            {
                m.Column = best.Column;
                m.Confidence = best.Confidence;
            }
            m.Alternatives = ranked.Where(r => r.Column != m.Column).Select(r => r.Column).ToList();
        }
        return (targets, mappings);
    }
}
