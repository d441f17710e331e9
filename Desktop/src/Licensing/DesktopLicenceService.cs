using System.Net;
using Application.Dtos;
using Application.Entitlement;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using GALLANIX.Desktop.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace GALLANIX.Desktop.Licensing;

/// <summary>
/// The desktop end of the purchase flow that ends in the portal: a heartbeat that asks the hub
/// for the entitlement behind this install's site reference and writes what comes back into the
/// licence store.
///
/// The request is bearer-authenticated with the standing site token and names the site by its
/// stored reference, or by the install id when there is none.
///
/// A 404 is not an error: the registration has no entitlement yet (the purchase has not
/// been recorded against it).
/// </summary>
public sealed class DesktopLicenceService : ICheckoutLinkSource
{
    /// <summary>
    /// One client is shared by every instance built through the first constructor. It has a
    /// 30-second timeout and uses the DesktopProxy handler.
    /// </summary>
    private static readonly HttpClient SharedHttp = new(Net.DesktopProxy.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    private readonly IDesktopInstallIdentity _identity;
    private readonly IEntitlementService _entitlements;
    private readonly IEntitlementRepository _repo;
    private readonly IConfiguration _cfg;
    private readonly ILogger<DesktopLicenceService> _log;
    private readonly HttpClient _http;

    public DesktopLicenceService(IDesktopInstallIdentity identity, IEntitlementService entitlements,
        IEntitlementRepository repo, IConfiguration cfg, ILogger<DesktopLicenceService> log)
        : this(identity, entitlements, repo, cfg, log, SharedHttp)
    {
    }

    /// <summary>
    /// This constructor takes a client supplied by the caller. The service never disposes it.
    /// </summary>
    public DesktopLicenceService(IDesktopInstallIdentity identity, IEntitlementService entitlements,
        IEntitlementRepository repo, IConfiguration cfg, ILogger<DesktopLicenceService> log,
        HttpClient http)
    {
        _identity = identity;
        _entitlements = entitlements;
        _repo = repo;
        _cfg = cfg;
        _log = log;
        _http = http;
    }

    /// <summary>
    /// One bearer-authenticated fetch of the current entitlement; what comes back goes through
    /// the same activation as a pasted document, which verifies it before storing it.
    /// </summary>
    public async Task<bool> RefreshAsync(bool force, CancellationToken ct = default)
    {
        // ?? skips only null, so an empty SiteRegistration:HubUrl is taken as it is and ends the
        // check below. It does not fall back to Updates. CveSync:HubUrl is not consulted here.
        var hubUrl = (_cfg["SiteRegistration:HubUrl"] ?? _cfg["Updates:HubUrl"])?.TrimEnd('/') ?? "";
        var token = _identity.GetSiteToken();
        // Without a hub or a token this returns false with no I/O at all.
        if (hubUrl.Length == 0 || string.IsNullOrEmpty(token))
            return false;

        // Non-forced checks only for an install that holds an entitlement. A forced check
        // (the apply button) always asks.
        if (!force &&
            !(await _repo.HasEntitlementAsync(ct)))
            return false;

        // With no stored reference, the install id names the site. Uri.EscapeDataString keeps any
        // character in the value inside the query parameter.
        var siteRef = await _repo.GetSiteReferenceAsync(ct);
        if (string.IsNullOrWhiteSpace(siteRef))
            siteRef = _identity.InstallId;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                hubUrl + "/entitlement/current?siteRef=" + Uri.EscapeDataString(siteRef));
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            // Identifies which install is calling.
            var installId = _identity.InstallId;
            if (!string.IsNullOrWhiteSpace(installId))
                req.Headers.TryAddWithoutValidation("X-Install-Id", installId);

            // The caller's token and the 30-second client timeout both apply here. A timeout lands
            // in the catch and returns false.
            using var resp = await _http.SendAsync(req, ct);
            // No entitlement yet: returns false, writes no warning and leaves the stored document
            // untouched.
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return false;
            // Any other failure leaves the stored document as it is.
            if (!resp.IsSuccessStatusCode)
                return false;

            // The body is passed on unchanged. Checking it is ActivateAsync's job.
            var document = await resp.Content.ReadAsStringAsync(ct);

            // The response is treated exactly like a pasted document.
            var result = await _entitlements.ActivateAsync(new ActivateEntitlementRequest
            {
                Document = document,
                FromLicenceServer = true
            }, ct);

            if (!result.Success)
                _log.LogWarning("Desktop licence refresh: fetched document failed verification: {Error}", result.Error);

            // Returns true only when activation succeeded.
            return result.Success;
        }
        catch (Exception ex)
        {
            // Never let the heartbeat break the app: the stored document keeps ruling.
            _log.LogWarning(ex, "Desktop licence refresh failed; the stored document keeps ruling.");
            // Cancellation lands here too, so RefreshAsync returns false and never throws.
            return false;
        }
    }

    /// <summary>
    /// The purchase pages the licence server offers this install; null when it has none or
    /// cannot be asked.
    ///
    /// The request carries the install's bearer token and its X-Install-Id, as the
    /// entitlement check above does, and is bounded to ten seconds.
    /// </summary>
    public async Task<CheckoutLinks?> GetLinksAsync(CancellationToken ct = default)
    {
        var hubUrl = (_cfg["SiteRegistration:HubUrl"] ?? _cfg["Updates:HubUrl"])?.TrimEnd('/') ?? "";
        var token = _identity.GetSiteToken();
        if (hubUrl.Length == 0 || string.IsNullOrEmpty(token))
            return null;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A 10-second limit on top of the caller's token and the 30-second client timeout.
        // Whichever is shortest applies.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, hubUrl + "/checkout/links");
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            if (!string.IsNullOrWhiteSpace(_identity.InstallId))
                req.Headers.TryAddWithoutValidation("X-Install-Id", _identity.InstallId);

            using var resp = await _http.SendAsync(req, timeout.Token);
            if (!resp.IsSuccessStatusCode)
            {
                // NOT FOUND and 503 are taken as "nothing configured"; any other status
                // is worth a warning.
                if (resp.StatusCode is not (HttpStatusCode.NotFound or HttpStatusCode.ServiceUnavailable))
                    _log.LogWarning("Checkout links: licence server returned {Status}.", (int)resp.StatusCode);
                // Every unsuccessful status returns null. The only difference between them is
                // whether a warning is logged.
                return null;
            }

            var links = CheckoutLinkRules.Parse(await resp.Content.ReadAsStringAsync(timeout.Token));
            if (links is null)
                _log.LogWarning("Checkout links: the licence server's answer held no usable link.");
            return links;
        }
        catch (Exception ex)
        {
            // Cancellation, including the 10-second limit, returns null here and is not rethrown.
            _log.LogWarning(ex, "Checkout links could not be fetched from the licence server.");
            return null;
        }
    }
}
