using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>
/// Who the caller is, what they may do, and the licence and site facts the client shows.
/// </summary>
public sealed class AuthMeDto
{
    /// <summary>The upper-cased Windows name, e.g. "CORP\JSMITH".</summary>
    public string AuthUser { get; set; } = "";
    /// <summary>The part of <see cref="AuthUser"/> after the last backslash.</summary>
    public string AuthUserId { get; set; } = "";
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
    public int RoleMax { get; set; }
    /// <summary>The role's band ("admin", "editor", "user" or "enduser").</summary>
    public string RoleSlug { get; set; } = "";
    /// <summary>The role id the band works as under <see cref="Tier"/>.</summary>
    public int EffectiveRoleId { get; set; }
    public bool IsGranted { get; set; }
    public bool IsActor { get; set; }
    public bool ForceReadOnly { get; set; }
    public bool IsAdmin { get; set; }
    public bool CanEdit { get; set; }
    /// <summary>True while a live, verified dev key is held.</summary>
    public bool IsDev { get; set; }

    public string LicenceWarning { get; set; } = "";
    public bool LicenceExpired { get; set; }
    public string LogoUrl { get; set; } = "";
    public string LogoSmUrl { get; set; } = "";
    public string SiteNotice { get; set; } = "";
    public string SiteReference { get; set; } = "";
    public bool FirstUse { get; set; }

    public string Tier { get; set; } = "community";
    public List<string> Addons { get; set; } = new();
    public string EntitlementStatus { get; set; } = "active";
    public bool HasEntitlementRecord { get; set; }

    public bool IsSingleUser { get; set; }
    /// <summary>The previewed mode's key; null in real mode.</summary>
    public string? SimulatedMode { get; set; }
    /// <summary>The previewed edition's key; null for this build's own edition.</summary>
    public string? SimulatedEdition { get; set; }
    public List<string> Capabilities { get; set; } = new();
    public bool CapabilitiesEnforced { get; set; }
}

/// <summary>A role the caller may switch to.</summary>
public sealed class RoleDto
{
    public int RoleId { get; set; }
    public string RoleName { get; set; } = "";
}

/// <summary>A user's dev-key state and the facts a key must be issued for.</summary>
public sealed class DevKeyInfoDto
{
    public string AuthUser { get; set; } = "";
    public string SiteReference { get; set; } = "";
    public bool HasLiveKey { get; set; }
    /// <summary>ISO 8601 UTC; null when the key has no end time or there is no key.</summary>
    public string? ExpiresUtc { get; set; }
    public string? IssuedBy { get; set; }
    /// <summary>ISO 8601 UTC; null when there is no key.</summary>
    public string? IssuedUtc { get; set; }
}
