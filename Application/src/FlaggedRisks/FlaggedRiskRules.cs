namespace Application.FlaggedRisks;

/// <summary>Rules for flag types (the 'Flagged_Risk_*' exposures).</summary>
public static class FlaggedRiskRules
{
    /// <summary>A flag type's description as help text: trimmed, empty when none.</summary>
    public static string HelpText(string? description) => (description ?? "").Trim();

    /// <summary>The setref of the 'Scheduled Exposure' event that finds records for a flag type:
    /// <c>cref:{type}</c>, the form the scheduled exposure events use.</summary>
    public static string FindEventSetRef(string type) => "cref:" + type;
}
