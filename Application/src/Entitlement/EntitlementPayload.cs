using System.Collections.Generic;

namespace Application.Entitlement;

/// <summary>
/// The signed entitlement document, read from camelCase JSON.
/// </summary>
public sealed class EntitlementPayload
{
    /// <summary>The site the document was issued for; must match the expected site.</summary>
    public string SiteRef { get; set; } = "";
    /// <summary>Installation fingerprint this entitlement was issued for.</summary>
    public string InstallId { get; set; } = "";
    /// <summary>The feature edition.</summary>
    public string Tier { get; set; } = "community";
    /// <summary>Paid add-ons enabled on top of the edition, e.g. ["scenarios"].</summary>
    public List<string> Addons { get; set; } = new();
    /// <summary>Subscription/licence state (see <see cref="EntitlementStatus"/>).</summary>
    public string Status { get; set; } = EntitlementStatus.Active;
    /// <summary>ISO yyyy-MM-dd: end of the current paid period. Null = no period-end check.</summary>
    public string? PeriodEnd { get; set; }
    /// <summary>Days past period-end during which the document still counts. 0 = hard cutoff.</summary>
    public int GraceDays { get; set; }
    /// <summary>ISO UTC issue time (informational).</summary>
    public string? IssuedUtc { get; set; }
    /// <summary>When present, the exact signed end time with a UTC offset or Z (see <see cref="SignedEndTime"/>).</summary>
    public string? ExpiresUtc { get; set; }
}
