namespace Application.Access;

/// <summary>
/// Editions (tiers) and role bands. Roles: 0 End User, 1-3 users, 4 Editor, 5 Administrator,
/// 6 Developer. Editions: "community" and "professional" are single-user, "multiuser" is the
/// server.
/// </summary>
public static class RoleBanding
{
    public const string Community = "community";
    public const string Professional = "professional";
    public const string MultiUser = "multiuser";

    public const string AdminSlug = "admin";
    public const string EditorSlug = "editor";
    public const string UserSlug = "user";
    public const string EndUserSlug = "enduser";

    /// <summary>
    /// The canonical edition name: trimmed and lower-cased; the retired "proplus" reads as
    /// professional; blank or unknown reads as community.
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        var m = (mode ?? "").Trim().ToLowerInvariant();
        return m switch
        {
            Professional or "proplus" => Professional,
            MultiUser => MultiUser,
            _ => Community,
        };
    }

    /// <summary>Community 0, professional 1, multiuser 2; a ranked edition is one above 0.</summary>
    public static int TierRank(string? tier) => NormalizeMode(tier) switch
    {
        Professional => 1,
        MultiUser => 2,
        _ => 0,
    };

    /// <summary>
    /// The band of a role: "admin" for an administrator (role 5 and up), "editor" for an editor,
    /// "enduser" for role 0 or below, otherwise "user".
    /// </summary>
    public static string Kind(bool isAdmin, bool canEdit, int roleId)
    {
        if (isAdmin) return AdminSlug;
        if (canEdit) return EditorSlug;
        return roleId <= 0 ? EndUserSlug : UserSlug;
    }

    /// <summary>
    /// The role id a band works as under an edition. The multi-user edition keeps the band:
    /// admin 5, editor 4, user 3, end user (or an unknown slug) 0. A single-user edition has
    /// one person, who works as the administrator (5).
    /// </summary>
    public static int EffectiveRoleId(string? tier, string? roleSlug)
    {
        if (TierRank(tier) < TierRank(MultiUser)) return 5;
        return (roleSlug ?? "").Trim().ToLowerInvariant() switch
        {
            AdminSlug => 5,
            EditorSlug => 4,
            UserSlug => 3,
            _ => 0,
        };
    }
}
