using Application.ServiceInterfaces;
using Application.Dtos;
using Application.UnitOfWorkInterfaces;
using Application.Entitlement;
using Application.DevKey;
using Application.Edition;

namespace Service.Services;

// The Hub's auth surface. Thin orchestration over the auth repository, which owns the SQL.
public sealed class AuthService : IAuthService
{
    private readonly ICVUnitOfWork _uow;
    private readonly ICapabilityManifest _manifest;
    private readonly IHubKeyProvider _hubKey;
    private readonly IEditionProfile _edition;

    public AuthService(ICVUnitOfWork uow, ICapabilityManifest manifest, IHubKeyProvider hubKey, IEditionProfile edition)
    {
        _uow = uow;
        _manifest = manifest;
        _hubKey = hubKey;
        _edition = edition;
    }

    /// <summary>
    /// Who + what + what they can DO. The repository resolves the caller against this hub's
    /// public key. A verified actor may preview a simulated mode (tier/add-ons) and, where
    /// the other edition can be previewed, a simulated edition — nonpersistent.
    /// The resolved capability set rides out on the DTO.
    /// </summary>
    public async Task<AuthMeDto> GetMeAsync(
        string windowsAuthUser, CancellationToken ct,
        string? simulatedModeKey = null, string? simulatedEditionKey = null)
    {
        // Identity is always resolved server-side against this hub's public key; nothing the
        // caller sends decides who they are.
        var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);

        // On a server install the Server plan applies; simulation still previews through it.
        if (_edition.IsServer) ServerPlan.Apply(me);

        var mode = string.IsNullOrWhiteSpace(simulatedModeKey)
            ? null
            : SimulatedMode.Find(simulatedModeKey);
        // A non-actor's simulated mode key is ignored here rather than refused; refusals come only
        // from ValidateSimulatedModeAsync.
        if (mode is not null && me.IsActor)
        {
            me.Tier = mode.Tier;
            // ToList gives the DTO its own list, so later edits to me.Addons never touch the
            // mode's add-on collection.
            me.Addons = mode.Addons.ToList();
            me.EntitlementStatus = "simulated";
            me.SimulatedMode = mode.Key;
        }

        // Edition preview: an actor may see the other edition where this build can preview it.
        me.IsSingleUser = _edition.IsSingleUser;
        var simEdition = string.IsNullOrWhiteSpace(simulatedEditionKey)
            ? null
            : SimulatedEdition.Find(simulatedEditionKey);
        // CanPreviewEditionAsync is last in the condition, so the repository is queried only for
        // an actor with a known edition key.
        if (simEdition is not null && me.IsActor && await CanPreviewEditionAsync(ct))
        {
            me.IsSingleUser = simEdition.IsSingleUser;
            me.SimulatedEdition = simEdition.Key;
        }

        // Resolved after any simulated tier and add-ons are applied, so a preview yields the
        // previewed capability set. The simulated edition plays no part in it.
        me.Capabilities = CapabilityResolver.Resolve(me.Tier, me.Addons, _manifest).ToList();
        return me;
    }

    public Task<bool> TryBootstrapFirstAdminAsync(string windowsAuthUser, CancellationToken ct)
        => _uow.Auth.TryBootstrapFirstAdminAsync(windowsAuthUser, ct);

    public async Task<List<RoleDto>> GetAvailableRolesAsync(string windowsAuthUser, CancellationToken ct)
    {
        var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);
        // Roles offered are capped by the resolved RoleMax, never by anything the caller supplies.
        return await _uow.Auth.GetAvailableRolesAsync(me.RoleMax, ct);
    }

    public async Task SwitchRoleAsync(string windowsAuthUser, int newRoleId, CancellationToken ct)
    {
        var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);
        // RoleMax and IsActor come from the fresh server-side resolution and are passed to the
        // repository as the limits for the switch.
        await _uow.Auth.SwitchRoleAsync(windowsAuthUser, newRoleId, me.RoleMax, me.IsActor, ct);
    }

    public Task<DevKeyInfoDto> GetDevKeyInfoAsync(string windowsAuthUser, CancellationToken ct)
        => _uow.Auth.GetDevKeyInfoAsync(windowsAuthUser, ct);

    /// <summary>
    /// Dev key. Verifies the signed key offline against this hub's public key and that it was
    /// issued for this site and user, checks the apply-time policy, claims its nonce once,
    /// then stores it. Returns the refreshed identity.
    /// </summary>
    public async Task<AuthMeDto> ApplyDevKeyAsync(string windowsAuthUser, string key, CancellationToken ct)
    {
        // Checks run cheapest-first. Without a signing key nothing can be verified, so this
        // refuses before any repository call.
        if (!_hubKey.Available)
            throw new InvalidOperationException("This build has no signing key — dev-key activation is unavailable.");
        var info = await _uow.Auth.GetDevKeyInfoAsync(windowsAuthUser, ct);
        // Only one live dev key per user; a new one needs the old one revoked first.
        if (info.HasLiveKey)
            throw new InvalidOperationException("You already hold an active dev key. Revoke it before applying a new one.");

        // A null key is handed on as an empty string rather than throwing here.
        var result = DevKeyVerifier.Verify(key ?? "", _hubKey.PublicKeyPem, info.SiteReference, info.AuthUser);
        if (!result.Ok) throw new InvalidOperationException(result.Error!);

        // Policy refusals at apply time, checked against the current clock.
        var check = DevKeyVerifier.CheckApply(result.Payload, DateTimeOffset.UtcNow);
        if (!check.Ok) throw new InvalidOperationException(check.Refusal!);

        // A key carrying a nonce is redeemed once per site; a refused claim means it was already used here.
        var nonce = result.Payload?.Nonce?.Trim();

        if (!string.IsNullOrEmpty(nonce))
        {
            // The nonce is claimed before the key is written, so it stays claimed even if
            // WriteDevKeyAsync then fails.
            if (!await _uow.Auth.TryClaimDevKeyNonceAsync(
                    nonce, info.AuthUser, info.SiteReference,
                    result.Payload?.IssuedUtc, ct))
            {
                throw new InvalidOperationException(
                    "This dev key has already been used on this site. A key is valid " +
                    "for one activation, so re-applying it after a revoke or an " +
                    "expiry is not possible - request a new key.");
            }
        }

        var ttlHours = result.Payload?.TtlHours;
        // With no EndsUtc from the policy check, the key is stored without an end time.
        var endUtc = check.EndsUtc is { } eu ? SignedEndTime.ToWire(eu) : null;
        // Example: issued X, no end, no nonce gives "devkey (issued X; no nonce)". A missing
        // IssuedUtc shows as "?".
        var src = $"devkey (issued {result.Payload?.IssuedUtc ?? "?"}{(endUtc is null ? "" : "; ends " + endUtc)}" +
                  $"{(string.IsNullOrEmpty(nonce) ? "; no nonce" : "")})";
        await _uow.Auth.WriteDevKeyAsync(info.AuthUser, src,
            ttlHours is > 0 ? ttlHours : null, endUtc, result.PayloadB64, result.SigB64, ct);

        // Re-reads identity so the new key shows at once. No simulation keys are passed, so the
        // result is in real mode.
        return await GetMeAsync(windowsAuthUser, ct);
    }

    /// <summary>
    /// Revokes a user's dev key: the caller's own, or another user's when targetAuthUser is
    /// set — the latter requires the caller to hold a dev key.
    /// </summary>
    public async Task<bool> RevokeDevKeyAsync(string windowsAuthUser, string? targetAuthUser, CancellationToken ct)
    {
        // Both names are upper-cased, so the repository always receives an upper-case target.
        var caller = windowsAuthUser.ToUpperInvariant();
        var target = string.IsNullOrWhiteSpace(targetAuthUser) ? caller : targetAuthUser.ToUpperInvariant();
        if (!string.Equals(target, caller, StringComparison.OrdinalIgnoreCase))
        {
            // Identity is looked up only when targeting someone else. Revoking your own key needs
            // no dev key.
            var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);
            if (!me.IsDev) throw new InvalidOperationException("Only a dev-key holder can revoke another user's dev key.");
        }
        var revoked = await _uow.Auth.RevokeDevKeyAsync(target, ct);
        return revoked;
    }

    /// <summary>
    /// Validates a simulated-mode preview against SimulatedMode. "real"/empty → null (Real Mode).
    /// Throws when the caller isn't an actor or the mode is unknown.
    /// Returns the canonical mode key.
    /// </summary>
    public async Task<string?> ValidateSimulatedModeAsync(string windowsAuthUser, string? modeKey, CancellationToken ct)
    {
        var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);
        if (!me.IsActor) throw new InvalidOperationException("Only an actor can preview a commercial mode.");
        // The actor check comes first, so a non-actor is refused even when asking to go back to
        // "real".
        if (string.IsNullOrWhiteSpace(modeKey) || string.Equals(modeKey, "real", StringComparison.OrdinalIgnoreCase))
            return null;
        var mode = SimulatedMode.Find(modeKey) ?? throw new InvalidOperationException($"Unknown simulated mode '{modeKey}'.");
        return mode.Key;
    }

    /// <summary>
    /// Validates an edition preview. Only actors may preview, and only where this build can
    /// preview the other edition (a master site) — otherwise an honest throw.
    /// "real"/empty → null (back to your own build).
    /// </summary>
    public async Task<string?> ValidateSimulatedEditionAsync(string windowsAuthUser, string? editionKey, CancellationToken ct)
    {
        var me = await _uow.Auth.GetMeAsync(windowsAuthUser, _hubKey.PublicKeyPem, ct);
        if (!me.IsActor) throw new InvalidOperationException("Only an actor can preview a product edition.");
        // As with modes, "real" and empty are matched case-insensitively and only after the actor
        // check.
        if (string.IsNullOrWhiteSpace(editionKey) || string.Equals(editionKey, "real", StringComparison.OrdinalIgnoreCase))
            return null;
        // The master-site check precedes key lookup, so on a non-master site an unknown key still
        // reports the master-site refusal.
        if (!await CanPreviewEditionAsync(ct))
            throw new InvalidOperationException("Previewing the other edition is only available on the master server.");
        var simEdition = SimulatedEdition.Find(editionKey)
            ?? throw new InvalidOperationException($"Unknown simulated edition '{editionKey}'.");
        return simEdition.Key;
    }

    /// <summary>
    /// Whether this is a master site, where the other edition can be previewed.
    /// </summary>
    public Task<bool> CanPreviewEditionAsync(CancellationToken ct)
        => _uow.Auth.IsMasterSiteAsync(ct);
}
