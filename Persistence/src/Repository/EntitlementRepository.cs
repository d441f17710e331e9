using Application.Dtos;
using Application.Edition;
using Application.Entitlement;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>
/// Entitlement plumbing (the co-located <c>a_*</c> tables): checkout identity, presence
/// checks, licence status and the licence upsert. The signed-entitlement
/// <em>state</em> lives in the database — calling the signer
/// stays an application concern, the database calls stay in the persistence layer.
/// </summary>
public sealed class EntitlementRepository : IEntitlementRepository
{
    private readonly PgConnectionFactory _pg;
    private readonly IEditionProfile _edition;

    public EntitlementRepository(PgConnectionFactory pg, IEditionProfile edition)
    {
        _pg = pg;
        _edition = edition;
    }

    /// <summary>
    /// Each caller opens and disposes the connection it gets here.
    /// </summary>
    private Npgsql.NpgsqlConnection Conn() => _pg.Create();

    /// <see cref="Application.RepositoryInterfaces.IEntitlementRepository.AnyLiveDevKeyAsync"/>
    internal static async Task<bool> AnyLiveDevKeyAsync(Npgsql.NpgsqlConnection conn, CancellationToken ct)
    {
        // A site without the a_userkey table simply has no keys.
        var hasTable = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
            "SELECT to_regclass('public.a_userkey') IS NOT NULL", cancellationToken: ct));
        if (hasTable != true)
        {
            return false;
        }

        // A null scalar compares unequal to true, so it counts as no live key.
        return await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(@"
            SELECT EXISTS (SELECT 1 FROM a_userkey
                           WHERE kind = 'dev' AND revoked_utc IS NULL AND sig_b64 IS NOT NULL
                             AND (expires_utc IS NULL OR expires_utc > now()))", cancellationToken: ct)) == true;
    }

    /// <see cref="Application.RepositoryInterfaces.IEntitlementRepository.GetSiteReferenceAsync"/>
    public async Task<string> GetSiteReferenceAsync(CancellationToken ct = default)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        // Both the coalesce and the ?? make sure a missing property comes back as "", never null.
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                   "SELECT coalesce(getglobalproperty('SiteReference'), '')",
                   cancellationToken: ct))
               ?? "";
    }

    /// <see cref="Application.RepositoryInterfaces.IEntitlementRepository.GetCheckoutIdentityAsync"/>
    public async Task<(string SiteRef, string InstallId, string Email)> GetCheckoutIdentityAsync(CancellationToken ct = default)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        var row = await conn.QueryFirstOrDefaultAsync<(string? SiteRef, string? InstallId, string? Email)>(
            new CommandDefinition(@"
                SELECT coalesce(getglobalproperty('SiteReference'), '') AS SiteRef,
                       coalesce(getglobalproperty('CV_InstallId'), '')  AS InstallId,
                       coalesce((SELECT ""contact email"" FROM sys_setup
                                 ORDER BY setupid DESC LIMIT 1), '')    AS Email",
                cancellationToken: ct));
        // Null columns become "" and every part is trimmed, so callers never get null here.
        return ((row.SiteRef ?? "").Trim(), (row.InstallId ?? "").Trim(), (row.Email ?? "").Trim());
    }

    /// <see cref="Application.RepositoryInterfaces.IEntitlementRepository.HasEntitlementAsync"/>
    public async Task<bool> HasEntitlementAsync(CancellationToken ct = default)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);
        // A site without the a_entitlement table has no entitlement.
        var has = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
                      "SELECT to_regclass('public.a_entitlement') IS NOT NULL", cancellationToken: ct));
        if (has != true)
        {
            return false;
        }

        return await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
                   "SELECT EXISTS (SELECT 1 FROM a_entitlement)",
                   cancellationToken: ct)) == true;
    }

    /// <see cref="IEntitlementRepository.GetLicenceStatusAsync"/>
    public async Task<LicenceStatusDto> GetLicenceStatusAsync(CancellationToken ct = default)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);

        // No entitlement table yet ⇒ default status.
        var has = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
            "SELECT to_regclass('public.a_entitlement') IS NOT NULL", cancellationToken: ct));
        if (has != true)
        {
            return new LicenceStatusDto();
        }

        // Primitives Dapper maps reliably; NowMs is the database clock in Unix milliseconds.
        var row = await conn.QueryFirstOrDefaultAsync<StatusRow>(new CommandDefinition(@"
            SELECT coalesce(tier,'community')::text                    AS StoredTier,
                   coalesce(status,'active')::text                     AS Status,
                   to_char(period_end, 'YYYY-MM-DD')                   AS PeriodEnd,
                   coalesce(grace_days, 0)                             AS GraceDays,
                   to_char(updated_utc, 'YYYY-MM-DD""T""HH24:MI:SS""Z""') AS LastContactUtc,
                   CASE WHEN period_end IS NULL THEN NULL
                        ELSE (period_end + coalesce(grace_days,0)) - current_date END AS DaysRemaining,
                   CASE WHEN period_end IS NULL THEN NULL
                        ELSE period_end - current_date END                   AS DaysToPeriodEnd,
                   CASE WHEN updated_utc IS NULL THEN NULL
                        ELSE current_date - (updated_utc AT TIME ZONE 'utc')::date END AS DaysSinceContact,
                   (period_end IS NOT NULL
                    AND current_date > period_end + coalesce(grace_days,0))           AS Lapsed,
                   doc::text                                           AS Doc,
                   (extract(epoch FROM now()) * 1000)::bigint          AS NowMs
            FROM a_entitlement
            ORDER BY updated_utc DESC NULLS LAST
            LIMIT 1", cancellationToken: ct));
        // An existing table with no rows gives the same default status as a missing table.
        if (row == null)
        {
            return new LicenceStatusDto();
        }

        // Two independent ways a signed licence is no longer live: its signed period ended, or its
        // signed time-to-use passed (a short lease a partner never renewed). Either drops it to
        // community. The queried Lapsed only flags a licence whose signed period (plus grace) ended,
        // so it is kept as periodEnded before the end-time cause is folded in, and the reason is
        // derived from the Status the partner signed plus these flags.
        var periodEnded = row.Lapsed;
        // Compared against the database clock (NowMs), the same clock the period and contact
        // figures use, not the server's local time.
        var endTimePassed = SignedEndTime.StoredLicenceEnded(row.Doc, DateTimeOffset.FromUnixTimeMilliseconds(row.NowMs));
        if (endTimePassed)
        {
            row.Lapsed = true;
        }

        // Normalised before the "community" comparisons below, so stored case or padding does not
        // turn a community row into a paid one.
        var storedTier = row.StoredTier.Trim().ToLowerInvariant();
        // The dev-key query runs only for a dev licence, because && skips the await when isDev is
        // false.
        var isDev = EntitlementStatus.IsDev(row.Status);
        // A dev licence is only checked against the resident dev keys; whether one is live is passed on
        // to the tier calculation.
        var effectiveTier = EntitlementStatus.EffectiveTier(
            storedTier, row.Status, row.Lapsed, isDev && await AnyLiveDevKeyAsync(conn, ct));

        // A stored paid tier that is effectively community.
        var overTier = storedTier != "community" && effectiveTier == "community";

        // Days remaining and the warning flag, depending on the edition.
        var (daysRemaining, warning) = EntitlementStatus.Cover(
            _edition.IsSingleUser, storedTier, overTier, isDev,
            row.DaysToPeriodEnd, row.DaysRemaining, row.DaysSinceContact);

        // Surface the reason for being in community on a stored paid licence. Null for a
        // fresh-install community and for a live licence.
        var leaseDays = SignedEndTime.StoredLeaseDays(row.Doc);
        // Only a stored paid tier that has become community gets a reason; a fresh-install
        // community or a live licence keeps null.
        var endReason = overTier
            ? EntitlementStatus.EndReason(row.Status, periodEnded, endTimePassed, leaseDays)
            : null;

        // Order matters: a stored community tier is always "community", a paid tier turned
        // community is "lapsed", and a warning only shows on a paid tier that is still in effect.
        return new LicenceStatusDto
        {
            State = storedTier == "community" ? "community"
                    : overTier ? "lapsed"
                    : warning ? "warning"
                    : "active",
            EffectiveTier = effectiveTier,
            StoredTier = storedTier,
            Status = row.Status,
            PeriodEnd = row.PeriodEnd,
            GraceDays = row.GraceDays,
            DaysRemaining = daysRemaining,
            LastContactUtc = row.LastContactUtc,
            DaysSinceContact = row.DaysSinceContact,
            EndReason = endReason,
            LeaseDays = endReason == "not-renewed" ? leaseDays : null
        };
    }

    /// <summary>
    /// Settable properties because Lapsed is changed after loading; Dapper fills them by the SQL
    /// column aliases, so renaming either side breaks the mapping.
    /// </summary>
    private sealed class StatusRow
    {
        public string StoredTier { get; set; } = "community";
        public string Status { get; set; } = "";
        public string? PeriodEnd { get; set; }
        public int GraceDays { get; set; }
        public string? LastContactUtc { get; set; }
        public int? DaysRemaining { get; set; }
        public int? DaysToPeriodEnd { get; set; }
        public int? DaysSinceContact { get; set; }
        public bool Lapsed { get; set; }
        public string? Doc { get; set; }
        public long NowMs { get; set; }
    }

    /// <see cref="IEntitlementRepository.UpsertAsync"/>
    public async Task<bool> UpsertAsync(EntitlementRecordDto record, CancellationToken ct = default)
    {
        await using var conn = Conn();
        await conn.OpenAsync(ct);

        // No entitlement table yet ⇒ skipped.
        var has = await conn.ExecuteScalarAsync<bool?>(new CommandDefinition(
                      "SELECT to_regclass('public.a_entitlement') IS NOT NULL", cancellationToken: ct));
        if (has != true)
        {
            return false;
        }

        // Siteref is the key; there is (at most) one licence per site.
        const string sql = @"
            UPDATE a_entitlement SET
                installid   = @InstallId,
                tier        = @Tier,
                addons      = @Addons,
                status      = @Status,
                period_end  = to_date(nullif(@PeriodEnd,''), 'YYYY-MM-DD'),
                grace_days  = @GraceDays,
                issued_utc  = nullif(@IssuedUtc,'')::timestamptz,
                updated_utc = (now() at time zone 'utc'),
                doc         = @DocB64,
                sig         = @SigB64
            WHERE siteref = @SiteRef;

            INSERT INTO a_entitlement
                (siteref, installid, tier, addons, status, period_end, grace_days, issued_utc, updated_utc, doc, sig)
            SELECT @SiteRef, @InstallId, @Tier, @Addons, @Status,
                   to_date(nullif(@PeriodEnd,''), 'YYYY-MM-DD'), @GraceDays,
                   nullif(@IssuedUtc,'')::timestamptz, (now() at time zone 'utc'), @DocB64, @SigB64
            WHERE NOT EXISTS (SELECT 1 FROM a_entitlement WHERE siteref = @SiteRef);";

        // The UPDATE changes the row with this siteref; the INSERT runs only when no such row
        // exists, so one command either updates or adds the site's row. Empty PeriodEnd or
        // IssuedUtc become "" here so nullif stores NULL, and null Addons store an empty string.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            record.SiteRef,
            record.InstallId,
            record.Tier,
            Addons = string.Join(",", record.Addons ?? new List<string>()),
            record.Status,
            PeriodEnd = record.PeriodEnd ?? "",
            record.GraceDays,
            IssuedUtc = record.IssuedUtc ?? "",
            record.DocB64,
            record.SigB64
        }, cancellationToken: ct));
        // True once the write has run; false only when the table is absent.
        return true;
    }
}
