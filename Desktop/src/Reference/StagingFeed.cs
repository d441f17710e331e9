using GALLANIX.Desktop.Identity;
using Persistence;

namespace GALLANIX.Desktop.Reference;

/// <summary>
/// The request a desktop app makes to the update hub's STAGING feed, and who may ask.
///
/// The request carries the standing site token, the install id, and the developer's
/// key, so the hub can answer from the staging line.
/// </summary>
internal static class StagingFeed
{
    /// <summary>The dev-key header the hub checks.</summary>
    public const string DevKeyHeader = "X-CV-Dev-Key";

    /// <summary>
    /// Decorate a manifest request so a developer is offered the staging build.
    ///
    /// Returns false when this install should not be asking for staging at all - it has
    /// no site token, or the machine's user holds no live development key.
    /// </summary>
    public static async Task<bool> AuthoriseAsync(HttpRequestMessage req,
        IDesktopInstallIdentity identity, PgConnectionFactory pg, CancellationToken ct)
    {
        // The token is checked first, so an unregistered install never opens a database
        // connection.
        var token = identity.GetSiteToken();
        if (string.IsNullOrEmpty(token))
            return false;

        // No live key for this user is as good as no user.
        var devKey = await LiveDevKeyAsync(pg, ct);
        if (devKey is null)
            return false;

        // Headers are added only once both checks pass. On false the request is left bare, and
        // LatestAsync does not send it.
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);

        var installId = identity.InstallId;
        if (!string.IsNullOrWhiteSpace(installId))
            req.Headers.TryAddWithoutValidation("X-Install-Id", installId);

        // The key goes out exactly as built: payload, '.', signature.
        req.Headers.TryAddWithoutValidation(DevKeyHeader, devKey);
        return true;
    }

    /// <summary>
    /// The development key of this machine's user - payload and signature joined by a dot -
    /// when the key table exists and holds a live, unrevoked, unexpired dev key for them;
    /// otherwise null.
    /// </summary>
    /// <remarks>
    /// The table is checked first, so a database that predates it just reads null.
    /// </remarks>
    private static async Task<string?> LiveDevKeyAsync(PgConnectionFactory pg, CancellationToken ct)
    {
        // Cancellation is rethrown by the filter below. Every other failure reads as "no key".
        try
        {
            await using var conn = pg.Create();
            await conn.OpenAsync(ct);

            // to_regclass returns NULL for a missing relation instead of raising an error, so this
            // probe is harmless on an older schema.
            var exists = await Dapper.SqlMapper.ExecuteScalarAsync<bool?>(conn, new Dapper.CommandDefinition(
                "SELECT to_regclass('public.a_userkey') IS NOT NULL",
                cancellationToken: ct));

            // Both a null result and false stop here.
            if (exists != true)
                return null;

            // The key is matched against the Windows user name in upper case. No row gives a tuple
            // of two nulls, which the check below turns into null. With several live keys there is
            // no ORDER BY, so any one of them may come back.
            var row = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<(string? payload, string? sig)>(
                conn, new Dapper.CommandDefinition(@"
                SELECT payload_b64, sig_b64
                  FROM a_userkey
                 WHERE auth_user = @AuthUser AND kind = 'dev'
                   AND revoked_utc IS NULL
                   AND (expires_utc IS NULL OR expires_utc > now())
                   AND sig_b64 IS NOT NULL AND payload_b64 IS NOT NULL
                 LIMIT 1",
                new { AuthUser = Environment.UserName.ToUpperInvariant() },
                cancellationToken: ct));

            // Both parts are trimmed before joining, so stray whitespace in the columns never
            // reaches the header.
            return string.IsNullOrWhiteSpace(row.payload) || string.IsNullOrWhiteSpace(row.sig)
                ? null
                : row.payload.Trim() + "." + row.sig.Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A database we cannot read is not a reason to fail; the install is then
            // offered the production feed, as any other install is.
            return null;
        }
    }
}
