using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>The stored entitlement and the site facts it is bound to.</summary>
public interface IEntitlementRepository
{
    /// <summary>The SiteReference property; "" when unset.</summary>
    Task<string> GetSiteReferenceAsync(CancellationToken ct = default);
    /// <summary>Site reference, install id and contact email, each trimmed and never null.</summary>
    Task<(string SiteRef, string InstallId, string Email)> GetCheckoutIdentityAsync(CancellationToken ct = default);
    /// <summary>Whether any entitlement is stored.</summary>
    Task<bool> HasEntitlementAsync(CancellationToken ct = default);
    Task<LicenceStatusDto> GetLicenceStatusAsync(CancellationToken ct = default);
    /// <summary>Stores the entitlement; false when it cannot be stored.</summary>
    Task<bool> UpsertAsync(EntitlementRecordDto record, CancellationToken ct = default);
}
