using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Application.Dtos;

public sealed class ActivateEntitlementRequest
{
    public string Document { get; set; } = "";
    // Server-only: set when the document came from the licence server. Ignored by JSON, so it
    // defaults false for every customer request.
    [JsonIgnore] public bool FromLicenceServer { get; set; }
}

public sealed class ActivateEntitlementResponseDto
{
    public bool Success { get; set; }
    public string Tier { get; set; } = "";
    /// <summary>
    /// Initialized so that an error response still serializes an empty list, not null.
    /// </summary>
    public List<string> Addons { get; set; } = new();
    public string Status { get; set; } = "";
    /// <summary>
    /// The period end travels as text and is not parsed here. Null means none was given.
    /// </summary>
    public string? PeriodEnd { get; set; }
    public string Error { get; set; } = "";
}

public sealed class LicenceStatusDto
{
    /// <summary>
    /// All three tier fields default to community, so an unset status reports that tier rather than
    /// an empty one.
    /// </summary>
    public string State { get; set; } = "community";
    public string EffectiveTier { get; set; } = "community";
    public string StoredTier { get; set; } = "community";
    public string Status { get; set; } = "";
    public string? PeriodEnd { get; set; }
    public int GraceDays { get; set; }
    public int? DaysRemaining { get; set; }
    public string? LastContactUtc { get; set; }
    public int? DaysSinceContact { get; set; }
    public string? EndReason { get; set; }
    public int? LeaseDays { get; set; }
}

// The Stripe links served to the customer. Enabled means all three are configured.
public sealed class CheckoutConfigDto
{
    public bool Enabled { get; set; }
    public bool TestMode { get; set; }
    public string Monthly { get; set; } = "";
    public string Annual { get; set; } = "";
    public string Portal { get; set; } = "";
}

// One issued entitlement: a signed document and its signature.
public sealed class EntitlementRecordDto
{
    public string SiteRef { get; set; } = "";
    public string InstallId { get; set; } = "";
    public string Tier { get; set; } = "community";
    public List<string> Addons { get; set; } = new();
    public string? PeriodEnd { get; set; }
    public int GraceDays { get; set; }
    /// <summary>
    /// Defaults to active, unlike LicenceStatusDto, where Status defaults to empty.
    /// </summary>
    public string Status { get; set; } = "active";
    public string DocB64 { get; set; } = "";
    public string SigB64 { get; set; } = "";
    public string? IssuedUtc { get; set; }
}
