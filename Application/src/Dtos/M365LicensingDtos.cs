namespace Application.Dtos;

/// <summary>One row of the licensing-name feed (a_o365servicesfrendlynames).</summary>
public sealed class M365LicensingRow
{
    public string? ProductDisplayName { get; set; }
    public string? StringId { get; set; }
    public string? Guid { get; set; }
    public string? ServicePlanName { get; set; }
    public string? ServicePlanId { get; set; }
    public string? ServicePlansIncludedFriendlyNames { get; set; }
}

/// <summary>After a reload: rows stored, distinct SKUs (guids), distinct product names, and
/// renamed products whose price, units and hide flag were carried over.</summary>
public sealed record M365LicensingRefreshSummary(int Stored, int Skus, int Products, int Carried);
