using Application.Access;

namespace Application.Entitlement;

/// <summary>
/// Whether the current install counts as licensed for exposures.
/// </summary>
public static class ExposureLicence
{
    /// <summary>The rule.
    /// A non-blank <paramref name="overrideFlag"/> decides alone: "true"/"1"/"yes"/"on" -> licensed, anything else -> not.
    /// Otherwise a non-single-user install is licensed, and a single-user one is licensed only when it has an
    /// entitlement record with a ranked edition.</summary>
    public static bool IsLicensed(string? overrideFlag, string? effectiveTier, bool hasEntitlementRecord, bool isSingleUser)
    {
        var o = (overrideFlag ?? "").Trim().ToLowerInvariant();
        // Any non-blank override decides alone, so "false" or unrecognised text gives not licensed
        // even on a non-single-user install.
        if (o.Length > 0) return o is "true" or "1" or "yes" or "on";
        if (!isSingleUser) return true;
        if (!hasEntitlementRecord) return false;
        return RoleBanding.TierRank(effectiveTier) > 0;
    }
}
