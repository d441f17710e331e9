using System.Collections.Generic;

namespace Application.Entitlement;

/// <summary>Subscription / licence states carried in a signed entitlement, and which of them are dev grants.</summary>
public static class EntitlementStatus
{
    public const string Active = "active";
    public const string Trialing = "trialing";
    public const string PastDue = "past_due";
    public const string Cancelled = "cancelled";
    public const string Revoked = "revoked";
    public const string Refunded = "refunded";
    /// <summary>Dev grant — entitled only while the dev key is live.</summary>
    public const string Dev = "dev";

    /// <summary>The end reason for a leased licence whose signed end time passed before its period ended.</summary>
    public const string NotRenewed = "not-renewed";

    /// <summary>
    /// Trimmed and case-insensitive, like the terminal check.
    /// </summary>
    public static bool IsDev(string? status) => string.Equals(status?.Trim(), Dev, StringComparison.OrdinalIgnoreCase);

    /// <summary>The statuses that end a licence at once, with no grace period: cancelled, revoked or refunded.</summary>
    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { Cancelled, "canceled", Revoked, Refunded };

    /// <summary>
    /// Both spellings of cancelled are in the set, so either one ends the licence.
    /// </summary>
    public static bool IsTerminal(string? status) => !string.IsNullOrWhiteSpace(status) && Terminal.Contains(status.Trim());

    /// <summary>Why a terminal licence ended: the status itself, lower-cased ("canceled" reads as "cancelled"). Null for a licence that is not terminal.</summary>
    public static string? EndReason(string? status)
    {
        if (!IsTerminal(status)) return null;
        var s = status!.Trim().ToLowerInvariant();
        // "canceled" is folded into the Cancelled constant, so callers compare against one
        // spelling.
        return s == "canceled" ? Cancelled : s;
    }

    /// <summary>The reason a licence ended, given its status, whether it is past its <c>periodEnd</c> cut-off,
    /// whether the signed end time has passed, and the licence's lease in days
    /// (<see cref="SignedEndTime.StoredLeaseDays"/>). A terminal status wins; otherwise a leased licence whose
    /// end time passed before its period ended is <see cref="NotRenewed"/>. Null while the licence still counts.</summary>
    public static string? EndReason(string? status, bool periodEnded, bool endTimePassed, int? leaseDays)
    {
        var explicitEnd = EndReason(status);
        if (explicitEnd != null) return explicitEnd;
        // Only a leased licence still inside its period gives NotRenewed. Once the period has
        // ended, or with no positive lease, this gives null.
        if (!periodEnded && endTimePassed && leaseDays is > 0) return NotRenewed;
        return null;
    }

    /// <summary>The edition to work at: a terminal licence gives Community; a dev grant keeps the stored
    /// edition only while <paramref name="devKeyLive"/>; otherwise the stored edition until the licence
    /// lapses, then Community.</summary>
    public static string EffectiveTier(string? storedTier, string? status, bool lapsed, bool devKeyLive = false)
    {
        if (IsTerminal(status)) return "community";
        // A dev grant ignores lapsed entirely and depends only on the dev key.
        if (IsDev(status)) return devKeyLive ? Access.RoleBanding.NormalizeMode(storedTier) : "community";
        if (!lapsed) return Access.RoleBanding.NormalizeMode(storedTier);
        return "community";
    }

    /// <summary>Days of cover to show, and whether the shutdown warning applies. Dev grants show nothing;
    /// a single-user licence shows the days to its period end. Otherwise a paid licence that has not ended
    /// warns when its grace days are nearly out or contact has been missing too long.</summary>
    public static (int? Days, bool Shutdown) Cover(bool singleUser, string? storedTier, bool ended, bool isDev, int? daysToPeriodEnd, int? daysWithGrace, int? daysSinceContact)
    {
        if (isDev) return (null, false);
        // A single-user licence clamps negative days to 0 and never raises the shutdown warning.
        if (singleUser) return (daysToPeriodEnd.HasValue ? Math.Max(0, daysToPeriodEnd.Value) : null, false);
        // A null day count makes its comparison false and so never warns. With 16 days left it
        // warns and with 17 it does not; 14 days without contact warns. Only the exact "community"
        // tier is exempt.
        var shutdown = !ended && !string.Equals(storedTier, "community", StringComparison.OrdinalIgnoreCase)
            && (daysWithGrace <= 16 || daysSinceContact >= 14);
        return (daysWithGrace, shutdown);
    }
}
