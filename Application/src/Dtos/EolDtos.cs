using System;

namespace Application.Dtos;

// One product cycle (e.g. nodejs 20) joined with its product, as listed on the EOL screen.
public sealed record EolCycleDto(
    string Product,
    string Cycle,
    string Label,
    string Category,
    bool IsLts,
    DateOnly? ReleaseDate,
    DateOnly? EolDate,
    bool IsEol,
    bool IsMaintained,
    string LatestVersion,
    string Link);

// Counts from one refresh, shown as the summary line.
public sealed record EolRefreshResult(int Products, int Cycles);
