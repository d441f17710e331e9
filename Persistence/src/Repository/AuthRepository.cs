/*
 * Builds the signed-in user's access picture and runs the per-user dev key lifecycle against
 * PostgreSQL through Dapper. GetMeAsync reads the granted user row, the licence expiry, the global
 * site properties, the newest entitlement record and any live dev key. It then reverts retired dev
 * keys and clamps the role before folding everything into one AuthMeDto. The dev key methods
 * write, report, revoke and nonce-claim rows in A_UserKey and a_devkeynonce, and both GetMeAsync
 * and RevokeDevKeyAsync restore roles through RevertTargetFrom. Each public method opens and
 * disposes its own connection, and the shared memory cache holds role names and the master-site
 * flag.
 */
using System.Text.Json;
using Application.Access;
using Application.DevKey;
using Application.Dtos;
using Application.Entitlement;
using Application.RepositoryInterfaces;
using Dapper;
using Microsoft.Extensions.Caching.Memory;
using Npgsql;
using Persistence;

namespace Persistence.Repository;

/// <summary>
/// Reads and writes sign-in, role, licence, entitlement and per-user dev key state. AUTH_USER
/// values are upper-cased before they reach SQL, and A_User lookups bind them as citext, so they
/// match however Windows or the row cased the name.
/// </summary>
public sealed class AuthRepository : IAuthRepository
{
    /// <summary>
    /// Source of new connections; every method takes its own and disposes it with await using, so
    /// no connection is shared between calls.
    /// </summary>
    private readonly PgConnectionFactory _pg;
    /// <summary>
    /// Shared across calls, holding "role:name:{id}" entries for four hours and
    /// "auth:is-master-site" for ten minutes.
    /// </summary>
    private readonly IMemoryCache _cache;

    public AuthRepository(PgConnectionFactory pg, IMemoryCache cache) { _pg = pg; _cache = cache; }

    /// <summary>
    /// Returns a connection that is not yet open; each caller opens it before its first query.
    /// </summary>
    private NpgsqlConnection Conn() => _pg.Create();

    // Binds the account as citext, so `A_User.AUTH_USER = @AuthUser` compares without case.
    private sealed record Citext(string Value) : SqlMapper.ICustomQueryParameter
    {
        /// <summary>
        /// Dapper calls this instead of inferring a type, so the value goes to PostgreSQL as citext
        /// rather than text; parameters passed as a plain string bind as text instead.
        /// </summary>
        public void AddParameter(System.Data.IDbCommand command, string name) =>
            command.Parameters.Add(new NpgsqlParameter(name, NpgsqlTypes.NpgsqlDbType.Citext) { Value = Value });
    }

    /// <summary>
    /// Maps the entSql row; Lapsed comes from SQL but GetMeAsync may also set it after checking the
    /// signed end time, and NowMs is the database clock in Unix milliseconds.
    /// </summary>
    private sealed class EntitlementRow
    {
        public string? Tier { get; set; }
        public string? Addons { get; set; }
        public string? Status { get; set; }
        public bool Lapsed { get; set; }
        public string? Doc { get; set; }
        public long NowMs { get; set; }
    }

    /// <summary>
    /// Maps userSql; the RoleName default matches the SQL coalesce, so an unjoined role reads "End
    /// User" either way.
    /// </summary>
    private sealed class UserRow
    {
        public bool Granted { get; set; }
        public bool Actor { get; set; }
        public int MaxRoleID { get; set; }
        public int RoleID { get; set; }
        public string RoleName { get; set; } = "End User";
    }

    /// <summary>
    /// Maps propsSql; the defaults match the coalesce fallbacks, and FirstUse counts as set only
    /// when it equals "1".
    /// </summary>
    private sealed class SitePropsRow
    {
        public string LogoUrl { get; set; } = "";
        public string LogoSmUrl { get; set; } = "";
        public string SiteNotice { get; set; } = "";
        public string SiteReference { get; set; } = "";
        public string FirstUse { get; set; } = "0";
    }

    /// <summary>
    /// Order matters: the revert step can change roleId and roleMax, and the clamp, actor flag and
    /// DTO all read those updated locals.
    /// </summary>
    public async Task<AuthMeDto> GetMeAsync(string windowsAuthUser, string devKeyPublicKeyPem, CancellationToken ct)
    {
        var authUser   = windowsAuthUser.ToUpperInvariant();
        // Keeps only the text after the last backslash, e.g. "CORP\\JSMITH" gives "JSMITH"; a name
        // without a backslash is used whole.
        var authUserId = authUser.Contains('\\')
            ? authUser[(authUser.LastIndexOf('\\') + 1)..]
            : authUser;

        await using var conn = Conn();
        await conn.OpenAsync(ct);

        const string userSql = """
            SELECT
                coalesce(u.Granted,  false)        AS Granted,
                coalesce(u.Actor,    false)        AS Actor,
                coalesce(u.MaxRoleID, 3)::int      AS MaxRoleID,
                coalesce(r.RoleID,   0)            AS RoleID,
                coalesce(r.Name, 'End User')       AS RoleName
            FROM A_User u
            LEFT JOIN A_Role r ON r.RoleID = u.RoleID
            WHERE u.AUTH_USER = @AuthUser
              AND u.Granted = true
            LIMIT 1
            """;

        // Only granted users match, so an ungranted or unknown account yields null and falls
        // through to role 0, max 0 and IsGranted false.
        var row = await conn.QueryFirstOrDefaultAsync<UserRow>(userSql, new { AuthUser = new Citext(authUser) });

        if (row is not null)
        {
            // Writes only when LastAccess is missing or over a minute old, so frequent calls do
            // not update the row each time.
            const string touchSql = """
                UPDATE A_User SET LastAccess = localtimestamp
                WHERE AUTH_USER = @AuthUser AND Granted = true
                  AND (LastAccess IS NULL OR LastAccess < localtimestamp - interval '1 minute')
                """;
            await conn.ExecuteAsync(touchSql, new { AuthUser = new Citext(authUser) });
        }

        // Takes the licence row with the latest ExpiryDate; PostgreSQL sorts NULL first under
        // DESC, and a NULL ExpiryDate counts from 2001-01-01, giving a large negative day count.
        const string expirySql = """
            SELECT coalesce((coalesce(ExpiryDate, '2001-01-01')::date - now()::date), 0)
                   AS DaysLeft
            FROM A_Licence
            ORDER BY ExpiryDate DESC
            OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY
            """;

        // With no licence row the scalar is null and 9999 is used. Traced: 30 gives a warning, 31
        // gives none, and -1 marks the licence expired with no warning.
        int daysLeft = await conn.ExecuteScalarAsync<int?>(expirySql) ?? 9999;
        bool licenceExpired = daysLeft < 0;
        string licenceWarning = !licenceExpired && daysLeft < 31
            ? $"WARNING: LICENCE DUE TO EXPIRE IN {daysLeft} DAYS"
            : "";

        // Selects without a FROM, so it returns one row; a missing property becomes '' (FirstUse
        // '0').
        const string propsSql = """
            SELECT
                coalesce(getglobalproperty('Logo'),          '') AS LogoUrl,
                coalesce(getglobalproperty('Logo-sm'),       '') AS LogoSmUrl,
                coalesce(getglobalproperty('SiteNotice'),    '') AS SiteNotice,
                coalesce(getglobalproperty('SiteReference'), '') AS SiteReference,
                coalesce(getglobalproperty('FirstUse'),      '0') AS FirstUse
            """;

        var props = await conn.QueryFirstOrDefaultAsync<SitePropsRow>(propsSql);
        // Without a granted user row both are 0, so the clamp below does not fire.
        int roleId  = row?.RoleID    ?? 0;
        int roleMax = row?.MaxRoleID ?? 0;

        // Effective entitlement. Community when there is no record, or the
        // record has lapsed (grace window elapsed or signed end time passed).
        string tier = "community", status = "active";
        var addons = new List<string>();
        bool hasRecord = false;
        // to_regclass returns NULL for a missing table, so databases without a_entitlement keep
        // community, active and no record.
        if (await conn.ExecuteScalarAsync<bool?>(
                "SELECT to_regclass('public.a_entitlement') IS NOT NULL") == true)
        {
            // Picks the most recently updated record, with NULL updated_utc last. Lapsed: with
            // grace_days 5, the record lapses on the sixth day after period_end; a NULL period_end
            // never lapses here.
            const string entSql = """
                SELECT coalesce(tier,'community')  AS Tier,
                       coalesce(addons,'')         AS Addons,
                       coalesce(status,'active')   AS Status,
                       (period_end IS NOT NULL
                        AND current_date > period_end + coalesce(grace_days,0)) AS Lapsed,
                       doc::text                   AS Doc,
                       (extract(epoch FROM now()) * 1000)::bigint AS NowMs
                FROM a_entitlement
                ORDER BY updated_utc DESC NULLS LAST
                LIMIT 1
                """;
            var ent = await conn.QueryFirstOrDefaultAsync<EntitlementRow>(entSql);
            if (ent is not null)
            {
                hasRecord = true;
                // The signed end time is checked against the database clock.
                if (SignedEndTime.StoredLicenceEnded(ent.Doc,
                        DateTimeOffset.FromUnixTimeMilliseconds(ent.NowMs)))
                    ent.Lapsed = true;

                // A dev status is not downgraded by lapsing; any other lapsed status reports
                // community with no addons and "expired".
                if (ent.Lapsed && !EntitlementStatus.IsDev(ent.Status))
                {
                    tier = "community"; addons = []; status = "expired";
                }
                else
                {
                    // The live-key query runs only for a dev status, because && short-circuits.
                    var liveDev = EntitlementStatus.IsDev(ent.Status)
                               && await EntitlementRepository.AnyLiveDevKeyAsync(conn, ct);
                    tier   = EntitlementStatus.EffectiveTier(ent.Tier, ent.Status, false, liveDev);
                    status = (ent.Status ?? "active").Trim().ToLowerInvariant();
                    // "CRM, ,Reports" becomes ["crm", "reports"]: blanks are dropped, entries
                    // trimmed and lower-cased.
                    addons = (ent.Addons ?? "").Split(',',
                                StringSplitOptions.RemoveEmptyEntries
                                | StringSplitOptions.TrimEntries)
                             .Select(x => x.ToLowerInvariant()).ToList();
                }
            }
        }

        // Signed per-user dev key: a user is a dev only while a live, signed
        // dev-kind row verifies against the site reference and this user.
        var isDev = false;
        // The same existence check also gates the revert step below.
        bool hasUserKey = await conn.ExecuteScalarAsync<bool?>(
            "SELECT to_regclass('public.a_userkey') IS NOT NULL") == true;
        if (hasUserKey && !string.IsNullOrWhiteSpace(devKeyPublicKeyPem))
        {
            // Matches only an unrevoked, unexpired, signed row; the upsert's ON CONFLICT
            // (AUTH_USER, kind) allows one dev row per user.
            const string keySql = """
                SELECT payload_b64 AS PayloadB64, sig_b64 AS SigB64
                FROM A_UserKey
                WHERE AUTH_USER = @AuthUser AND kind = 'dev'
                  AND revoked_utc IS NULL
                  AND (expires_utc IS NULL OR expires_utc > now())
                  AND sig_b64 IS NOT NULL
                LIMIT 1
                """;
            var keyRow = await conn.QueryFirstOrDefaultAsync<DevKeyRowRaw>(
                keySql, new { AuthUser = authUser });
            if (keyRow is not null)
            {
                // Rebuilds the {payload, sig} JSON bundle for the verifier, which also gets the
                // site reference and the upper-cased account; isDev is true only when the result
                // is Ok.
                var bundle = JsonSerializer.Serialize(new
                {
                    payload = keyRow.PayloadB64,
                    sig = keyRow.SigB64,
                });
                // The dev key is bound to the site reference, not the server.
                isDev = DevKeyVerifier.Verify(
                    bundle, devKeyPublicKeyPem, props?.SiteReference ?? "", authUser).Ok;
            }
        }

        // Revert on expiry: a dev key that was revoked or ran out and has not
        // yet been reverted restores the role stored in its payload.
        string roleName = row?.RoleName ?? "End User";
        bool actorBase = row?.Actor ?? false;

        // Runs only when the user is not currently a dev, and finds a dev row that was revoked or
        // expired and not yet reverted.
        if (!isDev && hasUserKey)
        {
            const string retireSql = """
                SELECT payload_b64 AS PayloadB64, sig_b64 AS SigB64
                FROM A_UserKey
                WHERE AUTH_USER = @AuthUser AND kind = 'dev' AND reverted_utc IS NULL
                  AND (revoked_utc IS NOT NULL OR (expires_utc IS NOT NULL AND expires_utc <= now()))
                LIMIT 1
                """;
            var retired = await conn.QueryFirstOrDefaultAsync<DevKeyRowRaw>(
                retireSql, new { AuthUser = authUser });
            if (retired is not null)
            {
                // Missing or unreadable payload fields fall back to role 5, max 5, no actor.
                var (rRole, rMax, rActor) = RevertTargetFrom(retired.PayloadB64);
                // Both statements run in one command; stamping reverted_utc makes the revert
                // happen once per key.
                const string revertSql = """
                    UPDATE A_User SET RoleID = @R, MaxRoleID = @Mr, Actor = @Ac WHERE AUTH_USER = @AuthUser;
                    UPDATE A_UserKey SET reverted_utc = now()
                    WHERE AUTH_USER = @AuthUser AND kind = 'dev' AND reverted_utc IS NULL;
                    """;
                await conn.ExecuteAsync(revertSql, new { R = rRole, Mr = rMax, Ac = rActor, AuthUser = new Citext(authUser) });
                // The locals follow the revert so the clamp and DTO use the restored values, and
                // the role name is reloaded to match.
                roleId = rRole; roleMax = rMax; actorBase = rActor;
                const string roleSql = "SELECT coalesce(Name, 'End User') FROM A_Role WHERE RoleID = @Id";
                roleName = await conn.ExecuteScalarAsync<string>(roleSql, new { Id = roleId }) ?? "End User";
            }
        }

        // A non-dev user whose role exceeds the maximum is clamped down.
        if (roleId > roleMax && !isDev)
        {
            const string clampSql = "UPDATE A_User SET RoleID = @Max WHERE AUTH_USER = @AuthUser";
            await conn.ExecuteAsync(clampSql, new { Max = roleMax, AuthUser = new Citext(authUser) });
            roleId = roleMax;
            const string roleSql = "SELECT coalesce(Name, 'End User') FROM A_Role WHERE RoleID = @Id";
            roleName = await conn.ExecuteScalarAsync<string>(roleSql, new { Id = roleId }) ?? "End User";
        }

        bool isActor = actorBase || isDev;
        // While a confirmed dev key is live, role_max is at least 6.
        int gatedRoleMax = isDev ? Math.Max(roleMax, 6) : roleMax;

        // The two flags use the same thresholds as IsAdmin and CanEdit below.
        string roleSlug = RoleBanding.Kind(roleId >= 5, roleId >= 4, roleId);

        // Flags derive from roleId: below 2 is read-only, 4 and up can edit, 5 and up is admin.
        // RoleMax reports the dev-gated value, while the clamp used the stored maximum.
        return new AuthMeDto
        {
            AuthUser      = authUser,
            AuthUserId    = authUserId,
            RoleId        = roleId,
            RoleName      = roleName,
            RoleMax       = gatedRoleMax,
            IsGranted     = row?.Granted ?? false,
            IsActor       = isActor,
            ForceReadOnly = roleId < 2,
            IsAdmin       = roleId >= 5,
            CanEdit       = roleId >= 4,
            IsDev         = isDev,
            RoleSlug      = roleSlug,
            EffectiveRoleId = RoleBanding.EffectiveRoleId(tier, roleSlug),
            LicenceWarning = licenceWarning,
            LicenceExpired = licenceExpired,
            LogoUrl         = props?.LogoUrl       ?? "",
            LogoSmUrl       = props?.LogoSmUrl     ?? "",
            SiteNotice      = props?.SiteNotice    ?? "",
            SiteReference   = props?.SiteReference ?? "",
            FirstUse        = (props?.FirstUse ?? "0") == "1",
            Tier              = tier,
            Addons            = addons,
            EntitlementStatus = status,
            HasEntitlementRecord = hasRecord,
        };
    }

    // Provisions the first admin on a fresh deployment: only while the
    // 'FirstUse' global property is set and no granted admin exists yet.
    public async Task<bool> TryBootstrapFirstAdminAsync(string windowsAuthUser, CancellationToken ct)
    {
        // A null or blank account never provisions anything.
        var authUser = (windowsAuthUser ?? "").ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(authUser)) return false;
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        // The FirstUse and no-admin checks sit in the INSERT's own WHERE, so check and insert are
        // one statement. No inserted row returns nothing, which ExecuteScalar<int> reads as 0,
        // hence false. FirstUse is left unchanged here.
        return await conn.ExecuteScalarAsync<int>("""
            INSERT INTO A_User (AUTH_USER, BArea, Granted, Name, RoleID, MaxRoleID, Actor, Note)
            SELECT @AuthUser, '%', true, 'admin', 5, 5, false, @Note
            WHERE coalesce(getglobalproperty('FirstUse'), '0') = '1'
              AND NOT EXISTS (
                    SELECT 1 FROM A_User
                    WHERE Granted = true AND RoleID >= 5)
            RETURNING 1;
            """, new { AuthUser = authUser,
                       Note = "Auto-provisioned first admin (WS12 M1 first-run bootstrap)." }) > 0;
    }

    /// <summary>
    /// Returns roles up to roleMax in Rank order; GetMeAsync reports the dev-gated maximum, so a
    /// live dev key can widen this list.
    /// </summary>
    public async Task<List<RoleDto>> GetAvailableRolesAsync(int roleMax, CancellationToken ct)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        const string sql = """
            SELECT RoleID, coalesce(Name, '') AS RoleName
            FROM   A_Role
            WHERE  RoleID <= @RoleMax
            ORDER  BY Rank
            """;
        return (await conn.QueryAsync<RoleDto>(sql, new { RoleMax = roleMax })).AsList();
    }

    public async Task<string> GetRoleNameAsync(int roleId, CancellationToken ct)
    {
        // Plain TryGet/Set: worst case here is a redundant lookup on a
        // parallel miss, never a wrong answer.
        if (roleId <= 0) return "END USER";
        var key = $"role:name:{roleId}";
        if (_cache.TryGetValue(key, out string? hit) && hit is not null) return hit;

        await using var conn = Conn();
        await conn.OpenAsync(ct);
        const string sql = "SELECT coalesce(Name, '') FROM A_Role WHERE RoleID = @RoleId";
        // Upper-cased before caching; an unknown id is cached as "" for four hours.
        var name = (await conn.ExecuteScalarAsync<string>(sql, new { RoleId = roleId }) ?? "").ToUpperInvariant();
        _cache.Set(key, name, TimeSpan.FromHours(4));
        return name;
    }

    /// <summary>
    /// Both checks use caller-supplied isActor and currentRoleMax; the update matches the account
    /// case-insensitively through citext.
    /// </summary>
    public async Task SwitchRoleAsync(string windowsAuthUser, int newRoleId, int currentRoleMax, bool isActor, CancellationToken ct)
    {
        if (!isActor) throw new InvalidOperationException("User is not permitted to switch roles.");
        if (newRoleId > currentRoleMax) throw new InvalidOperationException(
            $"Requested role {newRoleId} exceeds maximum permitted role {currentRoleMax}.");

        var authUser = windowsAuthUser.ToUpperInvariant();
        await using var conn = Conn();
        await conn.OpenAsync(ct);

        const string sql = """
            UPDATE A_User
            SET    RoleID = @NewRoleId
            WHERE  AUTH_USER = @AuthUser
            """;
        await conn.ExecuteAsync(sql, new { NewRoleId = newRoleId, AuthUser = new Citext(authUser) });
    }

    public async Task<bool> IsMasterSiteAsync(CancellationToken ct)
    {
        // Cached so repeated calls do not query the database every time.
        if (_cache.TryGetValue("auth:is-master-site", out bool cached)) return cached;

        // Errors other than cancellation return false without caching, so the next call queries
        // again; cancellation propagates.
        try
        {
            await using var conn = Conn();
            await conn.OpenAsync(ct);
            var mode = await conn.ExecuteScalarAsync<string>(
                "SELECT fnglobalproperty('SyncMode')");
            // Only "MASTER" in any case, ignoring surrounding spaces, counts; null counts as not
            // master.
            var isMaster = string.Equals(mode?.Trim(), "MASTER",
                StringComparison.OrdinalIgnoreCase);
            _cache.Set("auth:is-master-site", isMaster, TimeSpan.FromMinutes(10));
            return isMaster;
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return false; // safe default: do not show it unless master
        }
    }

    /// <summary>
    /// Holds the base64 payload and signature columns read from A_UserKey.
    /// </summary>
    private sealed class DevKeyRowRaw
    {
        public string? PayloadB64 { get; set; }
        public string? SigB64 { get; set; }
    }

    /// <summary>
    /// Live uses the same predicate as GetMeAsync's live-key query.
    /// </summary>
    private sealed class DevKeyStatusRow
    {
        public bool Live { get; set; }
        public DateTime? Expires { get; set; }
        public string? IssuedBy { get; set; }
        public DateTime? Issued { get; set; }
    }

    /// <summary>
    /// Always returns the account and site reference; key fields stay at their defaults when the
    /// table or the user's dev row is missing.
    /// </summary>
    public async Task<DevKeyInfoDto> GetDevKeyInfoAsync(string windowsAuthUser, CancellationToken ct)
    {
        var authUser = windowsAuthUser.ToUpperInvariant();
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        var siteRef = await conn.ExecuteScalarAsync<string>(
            "SELECT coalesce(getglobalproperty('SiteReference'), '')") ?? "";
        var dto = new DevKeyInfoDto { AuthUser = authUser, SiteReference = siteRef };

        var hasUserKey = await conn.ExecuteScalarAsync<bool?>(
            "SELECT to_regclass('public.a_userkey') IS NOT NULL");
        if (hasUserKey == true)
        {
            var row = await conn.QueryFirstOrDefaultAsync<DevKeyStatusRow>("""
                SELECT (revoked_utc IS NULL AND (expires_utc IS NULL OR expires_utc > now())
                        AND sig_b64 IS NOT NULL) AS Live,
                       expires_utc AS Expires, issued_by AS IssuedBy, issued_utc AS Issued
                FROM A_UserKey
                WHERE AUTH_USER = @AuthUser AND kind = 'dev'
                LIMIT 1
                """, new { AuthUser = authUser });
            if (row is not null)
            {
                dto.HasLiveKey = row.Live;
                // Converted to UTC and written in the round-trip "O" format.
                dto.ExpiresUtc = row.Expires?.ToUniversalTime().ToString("O");
                dto.IssuedBy = row.IssuedBy;
                dto.IssuedUtc = row.Issued?.ToUniversalTime().ToString("O");
            }
        }
        return dto;
    }

    /// <summary>
    /// Stores or replaces the user's dev key. expires_utc is the earlier of
    /// now + ttlHours (none when ttlHours is null) and the token's own end time.
    /// </summary>
    public async Task WriteDevKeyAsync(string windowsAuthUser, string issuedBy,
        int? ttlHours, string endsUtc, string payloadB64, string sigB64, CancellationToken ct)
    {
        var authUser = windowsAuthUser.ToUpperInvariant();
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        // Upserts the one dev row per user; replacing clears revoked_utc and reverted_utc, so
        // GetMeAsync can revert this key again later. PostgreSQL LEAST skips NULLs, so a null
        // ttlHours leaves the token end time. E.g. ttl 24 with a token ending in two days gives
        // now plus 24 hours. An endsUtc that does not parse as a timestamp fails the statement.
        await conn.ExecuteAsync("""
            INSERT INTO A_UserKey (AUTH_USER, kind, issued_by, issued_utc, expires_utc, revoked_utc, payload_b64, sig_b64, reverted_utc)
            VALUES (@AuthUser, 'dev', @IssuedBy, now(),
                    LEAST(CASE WHEN @TtlHours IS NULL THEN NULL::timestamptz
                               ELSE now() + make_interval(hours => @TtlHours) END,
                          CAST(@EndsUtc AS text)::timestamptz),
                    NULL, @PayloadB64, @SigB64, NULL)
            ON CONFLICT (AUTH_USER, kind) DO UPDATE
              SET issued_by = @IssuedBy, issued_utc = now(),
                  expires_utc = LEAST(CASE WHEN @TtlHours IS NULL THEN NULL::timestamptz
                                           ELSE now() + make_interval(hours => @TtlHours) END,
                                      CAST(@EndsUtc AS text)::timestamptz),
                  revoked_utc = NULL,
                  payload_b64 = @PayloadB64, sig_b64 = @SigB64, reverted_utc = NULL
            """, new { AuthUser = authUser, IssuedBy = issuedBy, TtlHours = ttlHours,
                       EndsUtc = endsUtc, PayloadB64 = payloadB64, SigB64 = sigB64 });
    }

    /// <summary>Atomic nonce redemption. INSERT ... ON CONFLICT (nonce) DO NOTHING, so the
    /// second caller of a concurrent double-submit gets 0 rows and is refused. All inputs
    /// are bound as parameters.</summary>
    public async Task<bool> TryClaimDevKeyNonceAsync(string nonce, string authUser,
        string siteRef, string issuedUtc, CancellationToken ct)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        // Stores the trimmed nonce and upper-cased account; true only when exactly one row was
        // inserted.
        var inserted = await conn.ExecuteAsync("""
            INSERT INTO a_devkeynonce (nonce, auth_user, site_ref, issued_utc, spent_utc)
            VALUES (@Nonce, @AuthUser, @SiteRef, @IssuedUtc, now())
            ON CONFLICT (nonce) DO NOTHING
            """, new { Nonce = nonce.Trim(), AuthUser = authUser.ToUpperInvariant(),
                        SiteRef = siteRef, IssuedUtc = issuedUtc });
        return inserted == 1;
    }

    public async Task<bool> RevokeDevKeyAsync(string windowsAuthUser, CancellationToken ct)
    {
        var authUser = windowsAuthUser.ToUpperInvariant();
        await using var conn = Conn();
        await conn.OpenAsync(ct);

        // Rollback targets come from the revoked row's own payload.
        var row = await conn.QueryFirstOrDefaultAsync<DevKeyRowRaw>("""
            SELECT payload_b64 AS PayloadB64, sig_b64 AS SigB64 FROM A_UserKey
            WHERE AUTH_USER = @AuthUser AND kind = 'dev'
              AND revoked_utc IS NULL AND (expires_utc IS NULL OR expires_utc > now())
            LIMIT 1
            """, new { AuthUser = authUser });

        // Setting reverted_utc as well keeps GetMeAsync's revert query from reverting this key a
        // second time.
        var rows = await conn.ExecuteAsync("""
            UPDATE A_UserKey SET revoked_utc = now(), reverted_utc = now()
            WHERE AUTH_USER = @AuthUser AND kind = 'dev'
              AND revoked_utc IS NULL
              AND (expires_utc IS NULL OR expires_utc > now())
            """, new { AuthUser = authUser });

        // Revoke reverts the user's role immediately rather than waiting for expiry.
        if (rows > 0)
        {
            // The role is restored at once from the payload; a null row gives the default targets.
            var (rRole, rMax, rActor) = RevertTargetFrom(row?.PayloadB64);
            await conn.ExecuteAsync(
                "UPDATE A_User SET RoleID = @R, MaxRoleID = @Mr, Actor = @Ac WHERE AUTH_USER = @AuthUser",
                new { R = rRole, Mr = rMax, Ac = rActor, AuthUser = new Citext(authUser) });
        }

        // False when no live key existed, and the user's role is left unchanged.
        return rows > 0;
    }

    /// <summary>Exact revert values out of a payload, tolerant of missing or
    /// unparseable payloads, which fall back to role 5 / max 5 / no actor.</summary>
    private static (int RoleId, int RoleMax, bool Actor) RevertTargetFrom(string? payloadB64)
    {
        // Each field falls back on its own, e.g. a payload with only RevertRoleId 3 gives (3, 5,
        // false); base64 and JSON errors are caught.
        try
        {
            if (!string.IsNullOrEmpty(payloadB64))
            {
                var p = JsonSerializer.Deserialize<DevKeyPayload>(
                    Convert.FromBase64String(payloadB64), WebJson);
                if (p is not null)
                    return (p.RevertRoleId ?? 5, p.RevertMaxRoleId ?? 5,
                            p.RevertActor ?? false);
            }
        }
        catch { /* unparseable → default revert values */ }
        return (5, 5, false);
    }

    /// <summary>
    /// Web defaults read camelCase JSON with case-insensitive property names.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
}
