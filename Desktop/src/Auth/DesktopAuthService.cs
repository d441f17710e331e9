/*
 * Wraps another IAuthService. GetMeAsync and ApplyDevKeyAsync pass the inner result through
 * Elevate, which turns it into a granted, editable Administrator session for the given Windows
 * user, and every other member forwards unchanged. Elevate branches on the inner IsDev flag.
 * Developers get RoleMax 6 and either the Developer role or, when DesktopPreview.Role is
 * "administrator", an Administrator preview whose SimulatedMode is the tier. Everyone else becomes
 * Administrator with the detected tier. Effective role, capabilities and enforcement are then
 * recomputed from the final tier. For an unregistered install, a call to GetMeAsync also writes a
 * first-seen marker to the install identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application.Access;
using Application.Dtos;
using Application.Entitlement;
using Application.ServiceInterfaces;
using GALLANIX.Desktop.Identity;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.Desktop.Auth;

/// <summary>
/// Desktop-only IAuthService decorator. Inner service does IsGranted / RoleId
/// lookup; this elevates every local session to Admin.
/// </summary>
public sealed class DesktopAuthService : IAuthService
{
    /// <summary>
    /// Does the real IsDev, Tier and role lookup; its results are elevated or returned as they are.
    /// </summary>
    private readonly IAuthService _inner;
    /// <summary>
    /// Passed to CapabilityResolver to turn the final tier and addons into a capability list.
    /// </summary>
    private readonly ICapabilityManifest _capabilities;
    /// <summary>
    /// Supplies registration, first-seen and offline-grace state to ComputeMandatoryFirstUse.
    /// </summary>
    private readonly IDesktopInstallIdentity _identity;
    /// <summary>
    /// Read for Entitlement:Enforce and Registration:GraceDays.
    /// </summary>
    private readonly IConfiguration _cfg;

    public DesktopAuthService(
        IAuthService inner,
        ICapabilityManifest capabilities,
        IDesktopInstallIdentity identity,
        IConfiguration cfg)
    {
        _inner = inner;
        _capabilities = capabilities;
        _identity = identity;
        _cfg = cfg;
    }

    public async Task<AuthMeDto> GetMeAsync(
        string windowsAuthUser,
        CancellationToken ct,
        string? simulatedModeKey = null,
        string? simulatedEditionKey = null)
    {
        // The simulated keys are handed to the inner service untouched; only its returned IsDev
        // and Tier steer the elevation.
        var me = await _inner.GetMeAsync(windowsAuthUser, ct, simulatedModeKey, simulatedEditionKey);
        return Elevate(me, windowsAuthUser);
    }

    /// <summary>
    /// Mutates the DTO it is given and returns that same instance.
    /// </summary>
    private AuthMeDto Elevate(AuthMeDto me, string windowsAuthUser)
    {
        // IsDev and the detected tier are read before the local-admin
        // defaults overwrite them.
        var isDeveloper = me.IsDev;
        var detectedMode = me.Tier;

        // Both identity fields are replaced by the caller's Windows name, whatever the inner
        // service returned.
        me.AuthUser = windowsAuthUser;
        me.AuthUserId = windowsAuthUser;

        me.IsGranted = true;
        me.ForceReadOnly = false;
        me.IsAdmin = true;
        me.CanEdit = true;
        me.EntitlementStatus = "active";

        if (isDeveloper)
        {
            me.IsActor = true;
            me.RoleMax = 6;

            // A developer's tier is the detected mode unless a preview mode
            // overrides it.
            var detected = string.Equals(RoleBanding.NormalizeMode(detectedMode), "professional", StringComparison.OrdinalIgnoreCase)
                ? "professional"
                : "community";
            // The tier is "professional" only when the normalised detected mode matches it
            // case-insensitively, otherwise "community"; DesktopPreview.ModeOr receives that as
            // its fallback.
            var mode = DesktopPreview.ModeOr(detected);

            // Anything other than exactly "professional" collapses to community; for example, a
            // preview mode of "enterprise" yields "community".
            me.Tier = mode == "professional" ? "professional" : "community";

            if (DesktopPreview.Role == "administrator")
            {
                // The administrator preview clears IsDev so the session looks like a plain admin.
                // Setting SimulatedMode makes CapabilitiesEnforced true below.
                me.RoleId = 5;
                me.RoleName = "Administrator";
                me.RoleSlug = "admin";
                me.IsDev = false;
                me.SimulatedMode = me.Tier;
            }
            else
            {
                // Developer keeps RoleId 6 but shares the "admin" slug; with SimulatedMode null,
                // enforcement here comes only from configuration.
                me.RoleId = 6;
                me.RoleName = "Developer";
                me.RoleSlug = "admin";
                me.IsDev = true;
                me.SimulatedMode = null;
            }
        }
        else
        {
            // A non-developer account stays a local Administrator.
            me.RoleId = 5;
            me.RoleName = "Administrator";
            me.RoleMax = 5;
            me.RoleSlug = "admin";
            me.IsDev = false;
            me.IsActor = false;
            me.SimulatedMode = null;
            // The inner tier is kept verbatim, without the normalisation the developer branch
            // applies; null or blank becomes "community".
            me.Tier = string.IsNullOrWhiteSpace(detectedMode) ? "community" : detectedMode;
        }

        // Runs only after Tier and RoleSlug are final, since both feed the result.
        me.EffectiveRoleId = RoleBanding.EffectiveRoleId(me.Tier, me.RoleSlug);

        // Addons come from the inner result as returned, not recomputed here.
        me.Capabilities = CapabilityResolver.Resolve(me.Tier, me.Addons, _capabilities).ToList();
        // The flag defaults to false when the key is absent; in this method a non-empty
        // SimulatedMode arises only in the administrator preview.
        me.CapabilitiesEnforced = _cfg.GetValue("Entitlement:Enforce", false) || !string.IsNullOrEmpty(me.SimulatedMode);

        // First use is mandatory for an unregistered install unless an offline
        // grace was accepted and the registration grace has not lapsed.
        me.FirstUse = ComputeMandatoryFirstUse();

        return me;
    }

    /// <summary>
    /// Returns true when the first-use flow must be shown.
    /// </summary>
    private bool ComputeMandatoryFirstUse()
    {
        // A registered install never needs first use, and no first-seen marker is written.
        if (_identity.IsRegistered) return false;

        // Runs on every call while unregistered, before the first-seen time is read.
        _identity.MarkRegistrationFirstSeen();

        var firstSeen = _identity.RegistrationFirstSeenUtc;
        // Defaults to 7 days. For example, first seen at 10:00 on day 0 is within grace until just
        // before 10:00 on day 7.
        var graceDays = _cfg.GetValue<int?>("Registration:GraceDays") ?? 7;
        // Without a first-seen value the install counts as outside grace, so first use becomes
        // mandatory.
        var withinGrace = firstSeen.HasValue && DateTime.UtcNow < firstSeen.Value.AddDays(graceDays);
        var offlineAccepted = _identity.OfflineGraceAccepted && withinGrace;

        return !offlineAccepted;
    }

    public Task<bool> TryBootstrapFirstAdminAsync(string windowsAuthUser, CancellationToken ct)
        => _inner.TryBootstrapFirstAdminAsync(windowsAuthUser, ct);

    public Task SwitchRoleAsync(string windowsAuthUser, int newRoleId, CancellationToken ct)
        => _inner.SwitchRoleAsync(windowsAuthUser, newRoleId, ct);

    public Task<List<RoleDto>> GetAvailableRolesAsync(string windowsAuthUser, CancellationToken ct)
        => _inner.GetAvailableRolesAsync(windowsAuthUser, ct);

    public Task<DevKeyInfoDto> GetDevKeyInfoAsync(string windowsAuthUser, CancellationToken ct)
        => _inner.GetDevKeyInfoAsync(windowsAuthUser, ct);

    public async Task<AuthMeDto> ApplyDevKeyAsync(string windowsAuthUser, string key, CancellationToken ct)
    {
        var me = await _inner.ApplyDevKeyAsync(windowsAuthUser, key, ct);
        return Elevate(me, windowsAuthUser);
    }

    public Task<bool> RevokeDevKeyAsync(string windowsAuthUser, string targetAuthUser, CancellationToken ct)
        => _inner.RevokeDevKeyAsync(windowsAuthUser, targetAuthUser, ct);

    public Task<string?> ValidateSimulatedModeAsync(string windowsAuthUser, string? modeKey, CancellationToken ct)
        => _inner.ValidateSimulatedModeAsync(windowsAuthUser, modeKey, ct);

    public Task<string?> ValidateSimulatedEditionAsync(string windowsAuthUser, string? editionKey, CancellationToken ct)
        => _inner.ValidateSimulatedEditionAsync(windowsAuthUser, editionKey, ct);

    public Task<bool> CanPreviewEditionAsync(CancellationToken ct)
        => _inner.CanPreviewEditionAsync(ct);
}
