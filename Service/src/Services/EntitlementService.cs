/*
 * Activates a licence document. It reads this site's reference, then has EntitlementVerifier check
 * the document against the hub's public key, that reference and today's date. Only a verified
 * payload is written through the repository. A verification error is returned as the verifier gave
 * it, and a failed write has its own error.
 */
using Application.Dtos;
using Application.Entitlement;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>
/// Activates a signed entitlement document: verified against the hub's public key and this site's
/// reference, then stored as the site's licence. Without a signing key every document is refused.
/// </summary>
public sealed class EntitlementService : IEntitlementService
{
    private readonly IEntitlementRepository _repo;
    private readonly IHubKeyProvider _hubKey;

    public EntitlementService(IEntitlementRepository repo, IHubKeyProvider hubKey)
    {
        _repo = repo;
        _hubKey = hubKey;
    }

    public async Task<ActivateEntitlementResponseDto> ActivateAsync(ActivateEntitlementRequest request, CancellationToken ct = default)
    {
        var siteRef = await _repo.GetSiteReferenceAsync(ct);
        // A null document is passed on as an empty string. The date is today's date in UTC, taken
        // at the time of the call.
        var result = EntitlementVerifier.Verify(request.Document ?? "", _hubKey.PublicKeyPem, siteRef,
            DateOnly.FromDateTime(DateTime.UtcNow));
        if (!result.Ok)
            return new ActivateEntitlementResponseDto { Success = false, Error = result.Error };

        // Payload is read only after Ok, which this code relies on to mean the verifier has set
        // it.
        var p = result.Payload!;
        // The stored record keeps the payload and signature in their verified base64 form,
        // alongside the fields read from the payload.
        var stored = await _repo.UpsertAsync(new EntitlementRecordDto
        {
            SiteRef = p.SiteRef,
            InstallId = p.InstallId,
            Tier = p.Tier,
            Addons = p.Addons,
            PeriodEnd = p.PeriodEnd,
            GraceDays = p.GraceDays,
            Status = p.Status,
            DocB64 = result.PayloadB64,
            SigB64 = result.SigB64,
            IssuedUtc = p.IssuedUtc,
        }, ct);
        // An upsert that reports false is answered as an unavailable store, and no licence details
        // are returned.
        if (!stored)
            return new ActivateEntitlementResponseDto { Success = false, Error = "The licence store is not available." };

        // Success returns the tier, add-ons, status and period end, all taken from the verified
        // payload.
        return new ActivateEntitlementResponseDto
        {
            Success = true,
            Tier = p.Tier,
            Addons = p.Addons,
            Status = p.Status,
            PeriodEnd = p.PeriodEnd,
        };
    }
}
