namespace Application.Release;

/// <summary>
/// Whether a part's package may replace the site's data, and why or why not.
/// </summary>
public sealed record RefDataCheck(bool Apply, string Reason);
