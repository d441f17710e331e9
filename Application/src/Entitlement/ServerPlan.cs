using Application.Access;
using Application.Dtos;

namespace Application.Entitlement;

/// <summary>
/// The configured-server facts, in one place. Each caller keeps its own behaviour; only the value
/// and the licence reading live here.
/// </summary>
public static class ServerPlan
{
    /// <summary>The one configured-server value.</summary>
    public const string Tier = "multiuser";

    /// <summary>Whether the licence is in force: a ranked edition that is not a dev grant.</summary>
    public static bool LicenceInForce(string? effectiveTier, string? status) =>
        RoleBanding.TierRank(effectiveTier) > 0 && !EntitlementStatus.IsDev(status);

    /// <summary>The configured-server reading applied to a connected person: an in-force licence clears the
    /// expired flag and warning; the tier is pinned to Server and the effective role worked out for it.</summary>
    public static void Apply(AuthMeDto me)
    {
        // Read before Tier is overwritten below, since the check must see the licence's own
        // edition. When not in force, the expired flag and warning are left unchanged.
        if (LicenceInForce(me.Tier, me.EntitlementStatus))
        {
            me.LicenceExpired = false;
            me.LicenceWarning = "";
        }
        me.Tier = Tier;
        me.EffectiveRoleId = RoleBanding.EffectiveRoleId(Tier, me.RoleSlug);
    }
}
