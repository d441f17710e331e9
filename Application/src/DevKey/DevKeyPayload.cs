namespace Application.DevKey;

/// <summary>
/// The signed dev-key document, read from camelCase JSON.
/// </summary>
public sealed class DevKeyPayload
{
    /// <summary>The site the key was issued for; must match the SiteReference property.</summary>
    public string? SiteRef { get; set; }
    /// <summary>The user the key was issued for.</summary>
    public string? AuthUser { get; set; }
    /// <summary>Single-use marker: a key carrying one is redeemed once per site.</summary>
    public string? Nonce { get; set; }
    /// <summary>ISO UTC issue time (informational).</summary>
    public string? IssuedUtc { get; set; }
    /// <summary>The exact signed end time with Z or a UTC offset; null for none.</summary>
    public string? ExpiresUtc { get; set; }
    /// <summary>How long the key lasts once applied; null or 0 for no limit of its own.</summary>
    public int? TtlHours { get; set; }
    /// <summary>The role restored when the key is revoked or runs out (default 5).</summary>
    public int? RevertRoleId { get; set; }
    /// <summary>The maximum role restored when the key is revoked or runs out (default 5).</summary>
    public int? RevertMaxRoleId { get; set; }
    /// <summary>The actor flag restored when the key is revoked or runs out (default false).</summary>
    public bool? RevertActor { get; set; }
}
