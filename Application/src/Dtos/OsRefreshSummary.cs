namespace Application.Dtos;

// The whole run on one line: how many products were inserted, had dates updated,
// or changed support, with the run's status and reason.
public sealed record OsRefreshSummary(string Status, int Inserted, int DatesUpdated, int SupportChanged, string Reason);
