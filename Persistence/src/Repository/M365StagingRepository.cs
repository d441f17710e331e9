/*
 * Stores and processes connector runs in PostgreSQL through Npgsql and Dapper. Each public method
 * opens its own connection from the factory. A run is claimed once per day with a
 * transaction-scoped advisory lock and a global property, then given per-endpoint rows in
 * a_m365runlog. Raw JSON payloads are staged in stg_graphjson, can be pruned by e-mail domain
 * inside one vetoable transaction, and are then handed to server-side SQL functions. While the
 * main function runs, a second connection can poll pg_stat_activity for progress labels. Global
 * properties pass through GlobalSecretProtector on every read and on writes through
 * SetGlobalPropertyAsync.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
using System.Data;
using Persistence.Configuration;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace Persistence.Repository;

/// <summary>
/// Staging, run log and processing of the connector runs in PostgreSQL.
/// </summary>
public sealed class M365StagingRepository : IM365StagingRepository
{
    /// <summary>
    /// Name of the global property that holds the last claimed day string; the same text is hashed
    /// to form the advisory lock key, so every claimer contends on one lock.
    /// </summary>
    private const string ClaimProperty = "M365Connector-LastDay";

    /// <summary>
    /// Connection factory; each call to NewConn yields a fresh connection that the calling method
    /// opens and disposes itself.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    /// <summary>Statement timeout for the <c>*_processrun</c> call
    /// (<c>M365Connector:ProcessTimeoutSeconds</c>, default 1800 s).</summary>
    private readonly int _processTimeoutSeconds;

    /// <summary>
    /// Le libellé d'étape poussé par la fonction dans <c>application_name</c>
    /// pendant <c>*_processrun</c> : <c>'M365 12/13 licences affectées'</c>.
    /// </summary>
    private static readonly Regex ProgressLabel = new(@"^M365\s+(\d+)/(\d+)\s+(.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Libellé d'étape tel qu'écrit dans le source de la fonction :
    /// <c>'M365 n/N …'</c>.</summary>
    private static readonly Regex SectionLabel = new(@"'M365\s+(\d+)/(\d+)\s+([^']+)'",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public M365StagingRepository(PgConnectionFactory pg, IConfiguration cfg)
    {
        _pg = pg;
        // A missing, non-numeric, zero or negative setting falls back to 1800; for example "0" or
        // "abc" both give 1800, while "3600" gives 3600.
        _processTimeoutSeconds = int.TryParse(cfg["M365Connector:ProcessTimeoutSeconds"], out var pts) && pts > 0 ? pts : 1800;
    }

    private NpgsqlConnection NewConn() => _pg.Create();

    /// <summary>
    /// La fonction SQL met à jour <c>application_name</c> de sa connexion à
    /// chaque étape — <c>"M365 3/13 abonnements affectés"</c>. On l'interroge
    /// via une deuxième connexion — <c>conn</c> est occupée par le
    /// <c>SELECT</c> qui porte toute l'exécution de la fonction. Sans
    /// <paramref name="onProgress"/>, aucune connexion supplémentaire.
    /// </summary>
    private async Task PollProgressAsync(int backendPid, Action<string, int, int> onProgress, CancellationToken ct)
    {
        // Remembers the last application_name seen so the callback fires only when the label
        // changes. A non-matching label is still remembered and is simply never reported.
        var last = "";
        try
        {
            // A separate connection is needed because the run's own connection is blocked inside
            // ExecuteScalarAsync until the SQL function returns.
            await using var conn = NewConn();
            await conn.OpenAsync(ct);
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var cmd = new NpgsqlCommand(
                        "SELECT application_name FROM pg_stat_activity WHERE pid = @pid", conn);
                    // A short per-query timeout keeps one stuck poll from stalling the loop; the
                    // inner catch swallows it and the next poll follows two seconds later.
                    cmd.CommandTimeout = 10;
                    cmd.Parameters.Add(new NpgsqlParameter("@pid", NpgsqlDbType.Integer) { Value = backendPid });
                    if (await cmd.ExecuteScalarAsync(ct) is string appName && appName.Length > 0 && appName != last)
                    {
                        last = appName;
                        // Example: "M365 3/13 abonnements affectés" gives cur 3, total 13 and
                        // label "abonnements affectés"; a label with total 0 is ignored so callers
                        // never divide by zero.
                        var m = ProgressLabel.Match(appName);
                        if (m.Success && int.TryParse(m.Groups[1].Value, out var cur)
                            && int.TryParse(m.Groups[2].Value, out var total) && total > 0)
                        {
                            onProgress(m.Groups[3].Value.Trim(), cur, total);
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* sondage best-effort */ }
                // Cancelling the token ends this delay with OperationCanceledException, which the
                // outer catch absorbs, so cancellation ends polling quietly.
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch { /* suivi best-effort, jamais d'impact sur la vraie exécution */ }
    }

    /// <summary>Les noms d'étape de la fonction de traitement, dans l'ordre de
    /// leur numéro — lus du source déployé plutôt que dupliqués en constantes
    /// C#. Vide si la fonction n'est pas déployée ou si ses libellés ne forment
    /// pas une suite 1..N.</summary>
    public async Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default)
    {
        // Reads the deployed source of o365_processdata_fromstaging from pg_proc; with no such
        // function the scalar is null, the body becomes "" and the result is empty. LIMIT 1 picks
        // one body when several functions share the name.
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT prosrc FROM pg_proc WHERE proname = 'o365_processdata_fromstaging' LIMIT 1",
            conn) { CommandTimeout = 10 };
        var body = await cmd.ExecuteScalarAsync(ct) as string ?? "";
        return ParseSectionLabels(body);
    }

    /// <summary>
    /// Extrait les libellés <c>M365 n/N …</c> du corps de la fonction, triés
    /// par <c>n</c>. Vide si un <c>n</c> porte un <c>N</c> différent des autres
    /// ou si les <c>n</c> ne sont pas exactement les entiers 1..N.
    /// </summary>
    public static IReadOnlyList<string> ParseSectionLabels(string? source)
    {
        // SortedDictionary keeps labels ordered by step number, whatever order they appear in the
        // source.
        var byN = new SortedDictionary<int, string>();
        // Zero means no label seen yet; the first parsed total becomes the reference for all
        // others.
        var declaredTotal = 0;
        // SectionLabel only matches labels written inside single quotes, and the label text stops
        // at the next quote.
        foreach (Match m in SectionLabel.Matches(source ?? ""))
        {
            // Numbers too large for int fail TryParse and that match is skipped rather than
            // rejecting the whole set.
            if (!int.TryParse(m.Groups[1].Value, out var n)
                || !int.TryParse(m.Groups[2].Value, out var total))
                continue;
            // Example: labels declaring "1/3" and "2/4" disagree on N, so the result is empty.
            if (declaredTotal != 0 && total != declaredTotal)
                return Array.Empty<string>();
            declaredTotal = total;
            // A repeated n overwrites the earlier label, so duplicates reduce the count and the
            // check below then fails.
            byN[n] = m.Groups[3].Value.Trim();
        }
        // Example: steps 1, 2 and 2 with N = 3 leave two keys, which is not 3, so the result is
        // empty.
        if (declaredTotal == 0 || byN.Count != declaredTotal)
            return Array.Empty<string>();
        // Catches sets with the right count but wrong keys, such as 0 and 1 with N = 2, where 2 is
        // absent.
        for (var i = 1; i <= declaredTotal; i++)
            if (!byN.ContainsKey(i)) return Array.Empty<string>();
        return [.. byN.Values];
    }

    /// <summary>
    /// Builds OAuth client options from global properties, choosing keys by connector type and
    /// deciding delegated mode for the "azure" and "M365" types.
    /// </summary>
    public async Task<MsTokenOptions> LoadTokenOptionsAsync(string connectorType, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        MsTokenOptions options;
        // The "servicenow" type reads its own three properties and returns at once; its token
        // endpoint is built from the trimmed instance name, is null when that name is blank, and
        // the instance name is also stored as TenantId.
        if (string.Equals(connectorType, "servicenow", StringComparison.OrdinalIgnoreCase))
        {
            var instance = await GlobalAsync(conn, "ServiceNow_Name", ct);
            return new MsTokenOptions
            {
                ClientId = await GlobalAsync(conn, "ServiceNow_ClientID", ct),
                ClientSecret = await GlobalAsync(conn, "ServiceNow_ClientSecret", ct),
                ConnectorType = connectorType,
                TokenEndpoint = string.IsNullOrWhiteSpace(instance)
                    ? null
                    : $"https://{instance.Trim()}.service-now.com/oauth_token.do",
                TenantId = instance
            };
        }

        var tenantId = "";
        var clientId = "";
        var secret = "";
        // "M365" skips the prefixed keys and goes straight to the unprefixed ones; any other type
        // first tries keys such as "azure_tennantID" for type "azure".
        if (!string.Equals(connectorType, "M365", StringComparison.OrdinalIgnoreCase))
        {
            tenantId = await GlobalAsync(conn, $"{connectorType}_tennantID", ct);
            clientId = await GlobalAsync(conn, $"{connectorType}_client_id", ct);
            secret = await GlobalAsync(conn, $"{connectorType}_CLIENT_SECRET", ct);
        }

        // If any one of the three values is blank, all three are replaced from the unprefixed keys
        // together, so a prefixed and an unprefixed value are never mixed.
        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(secret))
        {
            tenantId = await GlobalAsync(conn, "tennantID", ct);
            clientId = await GlobalAsync(conn, "client_id", ct);
            secret = await GlobalAsync(conn, "CLIENT_SECRET", ct);
        }

        options = new MsTokenOptions
        {
            TenantId = tenantId,
            ClientId = clientId,
            ClientSecret = secret,
            ConnectorType = connectorType
        };

        // auth délégué : sans app-principal configuré, une connexion (`azure_signed_in_by`)
        // ou un device flow disponible (`azure_delegated_state` + `MS_delegated_method`)
        // bascule en délégué.
        if (string.Equals(connectorType, "azure", StringComparison.OrdinalIgnoreCase) && !options.IsConfigured)
        {
            // Delegated mode applies when a signed-in user is recorded, or when the delegated
            // state is "available" together with the "device" method; both comparisons ignore
            // case.
            var signedIn = await GlobalAsync(conn, "azure_signed_in_by", ct);
            var azureState = await GlobalAsync(conn, "azure_delegated_state", ct);
            var delegatedMethod = await GlobalAsync(conn, "MS_delegated_method", ct);
            if (!string.IsNullOrWhiteSpace(signedIn)
                || (string.Equals(azureState, "available", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(delegatedMethod, "device", StringComparison.OrdinalIgnoreCase)))
            {
                options.AuthMode = "delegated";
            }
        }

        // M365 : le mode d'auth délégué s'enregistre sous `MS_auth_type`.
        if (string.Equals(connectorType, "M365", StringComparison.OrdinalIgnoreCase))
        {
            // For "M365" only this property decides; any value other than "delegated" leaves
            // AuthMode as the default set by MsTokenOptions.
            var m365Auth = await GlobalAsync(conn, "MS_auth_type", ct);
            if (string.Equals(m365Auth, "delegated", StringComparison.OrdinalIgnoreCase))
                options.AuthMode = "delegated";
        }
        return options;
    }

    /// <summary>
    /// Returns true only for the single caller that moves the claim property to the given day;
    /// callers with the same day string after it get false.
    /// </summary>
    public async Task<bool> TryClaimDayAsync(string today, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // The advisory lock is transaction-scoped, so it is released by the commit below or by the
        // rollback that disposing an uncommitted transaction performs.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Serialising claimers here means the second caller reads the committed value from the
        // first and its update matches nothing.
        await using (var lockCmd = new NpgsqlCommand(
            "SELECT pg_advisory_xact_lock(hashtext(@name)::bigint)", conn, tx))
        {
            lockCmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
            await lockCmd.ExecuteNonQueryAsync(ct);
        }

        // CTE: upd sets the property only where it isn't already set to today
        // (so a concurrent call loses and we return at 0); ins inserts it for
        // the very first run (no systemglobalproperties row yet). del then
        // prunes the run-log of runs older than 90 days, but only when this
        // call WON the claim (upd/ins produced a row) -- a no-op when today is
        // already claimed, so the retention delete runs once at the start of
        // a new day.
        await using (var cmd = new NpgsqlCommand(@"
            WITH cur AS (
                SELECT propertyid, propertyvalue
                FROM   systemglobalproperties
                WHERE  propertyname = @name
                LIMIT 1
            ),
            upd AS (
                UPDATE systemglobalproperties s
                   SET propertyvalue = @today
                  FROM cur
                 WHERE s.propertyid = cur.propertyid
                   AND coalesce(cur.propertyvalue, '') <> @today
                RETURNING 1
            ),
            ins AS (
                INSERT INTO systemglobalproperties (propertyname, propertyvalue)
                SELECT @name, @today
                WHERE NOT EXISTS (SELECT 1 FROM cur)
                RETURNING 1
            ),
            del AS (
                DELETE FROM a_m365runlog
                WHERE (EXISTS (SELECT 1 FROM upd) OR EXISTS (SELECT 1 FROM ins))
                  AND startedutc < (now() at time zone 'utc') - interval '90 days'
            )
            SELECT (SELECT count(*) FROM upd) + (SELECT count(*) FROM ins)", conn, tx))
        {
            // Worked case: the property holds the same string as today, so upd finds no differing
            // row, ins is skipped because cur exists, the sum is 0 and the method returns false.
            cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
            cmd.Parameters.Add(new NpgsqlParameter("@today", NpgsqlDbType.Text) { Value = today });
            // The scalar is a bigint sum of the two counts, which is 0 or 1 for a single property
            // row.
            var won = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
            await tx.CommitAsync(ct);
            return won > 0;
        }
    }

    public async Task ReleaseDayClaimAsync(CancellationToken ct = default)
    {
        // clear the property so the next call wins the claim again.
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Writes the raw empty value through setglobalproperty without GlobalSecretProtector,
        // unlike SetGlobalPropertyAsync.
        await using var cmd = new NpgsqlCommand("SELECT setglobalproperty(@name, @value)", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = ClaimProperty });
        cmd.Parameters.Add(new NpgsqlParameter("@value", NpgsqlDbType.Text) { Value = "" });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task InitRunEndpointsAsync(Guid runId, IEnumerable<string> endpoints, CancellationToken ct = default)
    {
        // The sequence is materialised once so the emptiness check and the insert see the same
        // rows; an empty input opens no connection.
        var rows = endpoints.Select(e => new { RunId = runId, Endpoint = e }).ToList();
        if (rows.Count == 0)
        {
            return;
        }

        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        const string sql = @"INSERT INTO a_m365runlog (runid, endpoint, startedutc, source)
VALUES (@RunId, @Endpoint, (now() at time zone 'utc'), 'connector');";
        // Given a list of parameter objects, Dapper runs the INSERT once per element, giving one
        // runlog row per endpoint, all stamped with the same UTC start time.
        await conn.ExecuteAsync(new CommandDefinition(sql, rows, cancellationToken: ct));
    }

    public async Task StartRunAsync(Guid runId, string endpoint, CancellationToken ct = default, string source = "connector")
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Restarting an endpoint within the same run resets its finish, outcome, error and
        // progress columns in place; only when no row matches is a new one inserted.
        const string sql = @"WITH upd AS (
    UPDATE a_m365runlog
       SET startedutc = (now() at time zone 'utc'), finishedutc = NULL,
           success = NULL, rowcountout = NULL, error = NULL,
           progresscurrent = NULL, progresstotal = NULL, source = @Source
     WHERE runid = @RunId AND endpoint = @Endpoint
    RETURNING 1
)
INSERT INTO a_m365runlog (runid, endpoint, startedutc, source)
SELECT @RunId, @Endpoint, (now() at time zone 'utc'), @Source
WHERE NOT EXISTS (SELECT 1 FROM upd);";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { RunId = runId, Endpoint = endpoint, Source = source }, cancellationToken: ct));
    }

    public async Task UpdateProgressAsync(Guid runId, string endpoint, int current, int total, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        // Example: with progresscurrent stored as 5, a late callback with 3 changes nothing,
        // including total, while 6 updates both columns.
        await conn.OpenAsync(ct);
        // monotonic guard: keeps the highest value when progress callbacks
        // arrive out of order.
        const string sql = @"UPDATE a_m365runlog
SET progresscurrent = @Current, progresstotal = @Total
WHERE runid = @RunId AND endpoint = @Endpoint
  AND (progresscurrent IS NULL OR progresscurrent < @Current);";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { RunId = runId, Endpoint = endpoint, Current = current, Total = total }, cancellationToken: ct));
    }

    /// <summary>
    /// Stamps the finish time and outcome on the existing row; if StartRunAsync or
    /// InitRunEndpointsAsync never created it, the UPDATE affects nothing and no error is raised.
    /// </summary>
    public async Task CompleteRunAsync(Guid runId, string endpoint, bool? success, int rowCount, string? error, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        const string sql = @"UPDATE a_m365runlog
SET finishedutc = (now() at time zone 'utc'),
    success     = @Success,
    rowcountout = @RowCount,
    error       = @Error
WHERE runid = @RunId AND endpoint = @Endpoint;";
        // A null error is sent as DBNull so the column becomes SQL NULL; a null success is also
        // stored as NULL.
        await conn.ExecuteAsync(new CommandDefinition(sql, new { RunId = runId, Endpoint = endpoint, Success = success, RowCount = rowCount, Error = (object?)error ?? DBNull.Value }, cancellationToken: ct));
    }

    public async Task InsertGraphJsonAsync(Guid runId, string endpoint, string json, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Retention: only this run's rows are read back, so earlier runs for
        // the same endpoint (a different runid) are deleted in the same
        // statement.
        const string sql = @"WITH del AS (
    DELETE FROM stg_graphjson WHERE endpoint = @Endpoint AND runid <> @RunId
)
INSERT INTO stg_graphjson (runid, endpoint, jsonvalue)
VALUES (@RunId, @Endpoint, @Json)
ON CONFLICT (runid, endpoint) DO UPDATE SET jsonvalue = EXCLUDED.jsonvalue;";
        // ON CONFLICT needs a unique constraint on (runid, endpoint); a second insert for the same
        // pair replaces the JSON instead of failing.
        await conn.ExecuteAsync(new CommandDefinition(sql, new { RunId = runId, Endpoint = endpoint, Json = json }, cancellationToken: ct));
    }

    public async Task<string?> GetGraphJsonAsync(Guid runId, string endpoint, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        const string sql = @"SELECT jsonvalue FROM stg_graphjson
WHERE runid = @RunId AND endpoint = @Endpoint;";
        // Returns null when no row exists for this run and endpoint.
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql, new { RunId = runId, Endpoint = endpoint }, cancellationToken: ct));
    }

    // ------------------------------------------------------ filtres domaine du lot

    /// <summary>Domaine d'un identifiant utilisateur M365 (UPN ou SMTP), en
    /// SQL : la partie après le dernier « @ », en minuscules ; « » sans
    /// « @ ».</summary>
    private static string DomainOf(string textExpr)
        => "(CASE WHEN position('@' in btrim(" + textExpr + ")) > 0 "
           + "THEN lower(btrim(regexp_replace(btrim(" + textExpr + "), '^.*@', ''))) ELSE '' END)";

    public async Task<List<ImportFilterValueDto>> GetStagedUserDomainsAsync(Guid runId, CancellationToken ct = default)
    {
        // domaines des UPN des utilisateurs collectés par le run, avec leur nombre.
        var sql = "SELECT d AS \"Value\", count(*)::int AS \"Count\"\r\n"
            + "FROM (SELECT " + DomainOf("coalesce(e->>'userPrincipalName', '')") + " AS d\r\n"
            + "      FROM stg_graphjson s, jsonb_array_elements(s.jsonvalue::text::jsonb) e\r\n"
            + "      WHERE s.runid = @RunId AND s.endpoint = 'users') x\r\n"
            + "GROUP BY d\r\n"
            + "ORDER BY count(*) DESC, d;";
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Uses the processing timeout, since expanding every staged user element can be slow on
        // large payloads; results are ordered by count descending, then by domain.
        var rows = await conn.QueryAsync<ImportFilterValueDto>(
            new CommandDefinition(sql, new { RunId = runId }, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<List<M365DomainFilterOutcomeDto>> FilterStagedRunByDomainAsync(
        Guid runId,
        IReadOnlyCollection<string> domains,
        Func<IReadOnlyList<M365DomainFilterOutcomeDto>, string?> veto,
        CancellationToken ct = default)
    {
        // strip + minuscule.
        var keep = domains.Select(d => (d ?? "").Trim().ToLowerInvariant()).Distinct().ToArray();

        // Values are trimmed and lower-cased to match DomainOf output; a null entry becomes "",
        // which would keep items that have no domain.
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // All endpoint rewrites share this transaction so the veto can reject every change at
        // once.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // filtre au niveau du payload JSON brut. `licenseDetails` garde une
        // licence si son `msid` est l'id d'un utilisateur restant ou si son
        // domaine est gardé.
        var licenseFilter = "UPDATE stg_graphjson s\r\n"
            + "SET jsonvalue = coalesce((SELECT jsonb_agg(a.e ORDER BY a.o)\r\n"
            + "                          FROM jsonb_array_elements(s.jsonvalue::text::jsonb) WITH ORDINALITY a(e, o)\r\n"
            + "                          WHERE lower(a.e->>'msid') IN (\r\n"
            + "                                    SELECT lower(u->>'id')\r\n"
            + "                                    FROM stg_graphjson su, jsonb_array_elements(su.jsonvalue::text::jsonb) u\r\n"
            + "                                    WHERE su.runid = @RunId AND su.endpoint = 'users')\r\n"
            + "                             OR (position('@' in coalesce(a.e->>'msid', '')) > 0\r\n"
            + "                                 AND " + DomainOf("coalesce(a.e->>'msid', '')") + " = ANY(@Domains))), '[]'::jsonb)::text\r\n"
            + "WHERE s.runid = @RunId AND s.endpoint = 'licenseDetails'\r\n"
            + "RETURNING jsonb_array_length(s.jsonvalue::text::jsonb);";

        var outcomes = new List<M365DomainFilterOutcomeDto>();
        // Order matters: "users" is rewritten first, so the licenseDetails filter, which reads
        // user ids in the same transaction, only keeps licences of users that survived.
        // UpnFilterSql splices the endpoint name as a literal, so only these fixed names reach it.
        foreach (var (endpoint, update) in new (string endpoint, string sql)[]
        {
            ("users", UpnFilterSql("users")),
            ("licenseDetails", licenseFilter),
            ("activeUserDetail", UpnFilterSql("activeUserDetail")),
            ("appUserDetail", UpnFilterSql("appUserDetail"))
        })
        {
            // Reads the element count before filtering; a missing staged row gives null and that
            // endpoint gets no outcome entry.
            var before = await conn.ExecuteScalarAsync<int?>(
                new CommandDefinition("SELECT jsonb_array_length(jsonvalue::text::jsonb) FROM stg_graphjson WHERE runid = @RunId AND endpoint = @Endpoint", new { RunId = runId, Endpoint = endpoint }, tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
            if (before is null)
            {
                continue; // endpoint non collecté.
            }

            // The UPDATE returns the new array length; filtering that removes everything stores
            // '[]', so After is 0 rather than null. Example: users 100 before and 40 after.
            var after = await conn.ExecuteScalarAsync<int?>(
                new CommandDefinition(update, new { RunId = runId, Domains = keep }, tx, commandTimeout: _processTimeoutSeconds, cancellationToken: ct));
            outcomes.Add(new M365DomainFilterOutcomeDto { Endpoint = endpoint, Before = before.Value, After = after ?? 0 });
        }

        // validation par l'appelant avant le COMMIT ; un refus annule tout.
        var reason = veto(outcomes);
        // Any non-null reason, even an empty one, rolls back every endpoint and surfaces as
        // InvalidOperationException with that reason.
        if (reason is not null)
        {
            // Rollback ignores the caller's token so an already-cancelled request cannot leave it
            // half-done.
            await tx.RollbackAsync(CancellationToken.None);
            throw new InvalidOperationException(reason);
        }
        await tx.CommitAsync(ct);
        return outcomes;
    }

    public async Task<int> ProcessRunAsync(
        Guid runId,
        CancellationToken ct = default,
        Action<string, int, int>? onProgress = null)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);

        var backendPid = 0;
        // The backend pid, and so the polling connection, is only obtained when a callback is
        // supplied.
        if (onProgress is not null)
        {
            await using var pidCmd = new NpgsqlCommand("SELECT pg_backend_pid()", conn);
            backendPid = Convert.ToInt32(await pidCmd.ExecuteScalarAsync(ct));
        }

        // The linked source lets the finally block stop the poller without cancelling the caller's
        // token, while caller cancellation still stops it too.
        using var pollerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var poller = backendPid == 0 ? Task.CompletedTask : PollProgressAsync(backendPid, onProgress!, pollerCts.Token);
        try
        {
            // longer-than-default timeout: the full run legitimately takes a
            // few minutes on a big tenant. `commandTimeout: 0` would mean no
            // timeout at all, but a bounded explicit one is safer if the SQL
            // function ever hangs for reasons outside our control.
            await using var cmd = new NpgsqlCommand("SELECT * FROM connector_processrun(@RunId)", conn)
            {
                CommandTimeout = _processTimeoutSeconds
            };
            cmd.Parameters.Add(new NpgsqlParameter("@RunId", NpgsqlDbType.Uuid) { Value = runId });
            // The scalar is the first column of the first row; null or DBNull gives 0, and
            // Convert.ToInt32 turns any other numeric result into the count.
            var result = await cmd.ExecuteScalarAsync(ct);
            return result is null or DBNull ? 0 : Convert.ToInt32(result);
        }
        finally
        {
            // The poller is stopped and awaited before returning, so no progress callback fires
            // after this method ends; its errors never replace the run's result or exception.
            pollerCts.Cancel();
            try { await poller; } catch { /* déjà annulé, jamais d'impact sur le verdict */ }
        }
    }

    public async Task<int> ProcessSecurityRunAsync(Guid runId, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Same call shape as ProcessRunAsync but without progress polling; the first column of the
        // result becomes the returned count, 0 when null.
        await using var cmd = new NpgsqlCommand("SELECT * FROM connector_process_security(@RunId)", conn)
        {
            CommandTimeout = _processTimeoutSeconds
        };
        cmd.Parameters.Add(new NpgsqlParameter("@RunId", NpgsqlDbType.Uuid) { Value = runId });
        var result = await cmd.ExecuteScalarAsync(ct);
        return result is null or DBNull ? 0 : Convert.ToInt32(result);
    }

    public async Task ProcessAzureDailyUsageAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Même timeout borné que `connector_processrun` (:_processTimeoutSeconds).
        await using var cmd = new NpgsqlCommand("SELECT azure_processdailyusage()", conn) { CommandTimeout = _processTimeoutSeconds };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<string> GetGlobalPropertyAsync(string name, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        return await GlobalAsync(conn, name, ct);
    }

    public async Task SetGlobalPropertyAsync(string name, string value, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Values are passed through GlobalSecretProtector keyed by the property name before
        // storage; GlobalAsync reverses this on read, so both sides must use the same name.
        var stored = GlobalSecretProtector.Protect(name, value);
        await using var cmd = new NpgsqlCommand("SELECT setglobalproperty(@name, @value)", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = name });
        cmd.Parameters.Add(new NpgsqlParameter("@value", NpgsqlDbType.Text) { Value = stored });
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<ConnectorEndpointStatusDto>> GetLatestEndpointStatusAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // ROW_NUMBER keeps the newest start per endpoint; rowcountout is aliased to rowcount and
        // source cast to text so Dapper can map them onto the DTO.
        const string sql = @"SELECT endpoint, startedutc, finishedutc, success, rowcountout AS ""rowcount"", error,
       progresscurrent, progresstotal, source::text AS source
FROM (
    SELECT *, ROW_NUMBER() OVER (PARTITION BY endpoint ORDER BY startedutc DESC) AS rn
    FROM a_m365runlog
) x
WHERE rn = 1;";
        var rows = await conn.QueryAsync<ConnectorEndpointStatusDto>(new CommandDefinition(sql, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<List<ConnectorRunRowDto>> GetRecentRunsAsync(int take, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // one row per (run, endpoint), newest first.
        const string sql = @"SELECT runid, endpoint, startedutc, finishedutc, success, rowcountout, error
FROM a_m365runlog
ORDER BY startedutc DESC
LIMIT @Take;";
        // The limit is clamped: 0 becomes 1 and 1000 becomes 500.
        var rows = await conn.QueryAsync<ConnectorRunRowDto>(new CommandDefinition(sql, new { Take = Math.Clamp(take, 1, 500) }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<List<ConnectorEndpointStatusDto>> GetRunEndpointsAsync(Guid runId, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // Same columns as the latest-status query except source, which stays unset on these DTOs.
        const string sql = @"SELECT endpoint, startedutc, finishedutc, success, rowcountout AS ""rowcount"", error,
       progresscurrent, progresstotal
FROM a_m365runlog
WHERE runid = @RunId
ORDER BY endpoint;";
        var rows = await conn.QueryAsync<ConnectorEndpointStatusDto>(new CommandDefinition(sql, new { RunId = runId }, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task<List<O365SkuLookupDto>> GetO365SkuLookupAsync(CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        // DISTINCT collapses rows repeating the same name, id and part number; rows with a null
        // guid are excluded.
        const string sql = @"SELECT DISTINCT
       product_display_name AS ""ProductDisplayName"",
       guid                 AS ""SkuId"",
       string_id            AS ""SkuPartNumber""
FROM a_o365servicesfrendlynames
WHERE guid IS NOT NULL;";
        var rows = await conn.QueryAsync<O365SkuLookupDto>(new CommandDefinition(sql, cancellationToken: ct));
        return rows.ToList();
    }

    public async Task ReplaceDailyUsageMonthAsync(string subscriptionId, DateTime billingPeriodStart, DataTable rows, CancellationToken ct = default)
    {
        await using var conn = NewConn();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Delete and COPY share one transaction: if the import fails, disposing the uncommitted
        // transaction rolls back and the month's earlier rows return.
        await using (var del = new NpgsqlCommand(
            "DELETE FROM azure_dailyusage WHERE subscriptionid = @Sub AND billingperiodstartdate = @Start",
            conn, tx))
        {
            del.CommandTimeout = 300;
            del.Parameters.Add(new NpgsqlParameter("@Sub", NpgsqlDbType.Text) { Value = subscriptionId });
            del.Parameters.Add(new NpgsqlParameter("@Start", NpgsqlDbType.Date) { Value = billingPeriodStart.Date });
            await del.ExecuteNonQueryAsync(ct);
        }

        // `COPY … FROM STDIN (FORMAT BINARY)` des lignes du `DataTable`.
        var columns = rows.Columns.Cast<DataColumn>().ToList();
        // An empty table skips the COPY, but the delete is still committed, so the month ends up
        // empty for that subscription.
        if (columns.Count > 0 && rows.Rows.Count > 0)
        {
            // Column names are lower-cased and double-quoted, so DataTable column names must equal
            // the table's columns in lower case; embedded quotes are doubled.
            var columnList = string.Join(", ", columns.Select(c => "\"" + c.ColumnName.ToLowerInvariant().Replace("\"", "\"\"") + "\""));
            // DateTime maps to date, double to double precision and every other type to text, so
            // other column types must be text-compatible on the server side.
            var npgsqlTypes = columns.Select(c => c.DataType == typeof(DateTime)
                ? NpgsqlDbType.Date
                : c.DataType == typeof(double)
                    ? NpgsqlDbType.Double
                    : NpgsqlDbType.Text).ToArray();

            await using var writer = await conn.BeginBinaryImportAsync(
                $"COPY azure_dailyusage ({columnList}) FROM STDIN (FORMAT BINARY)", ct);
            foreach (DataRow dr in rows.Rows)
            {
                await writer.StartRowAsync(ct);
                for (var i = 0; i < columns.Count; i++)
                {
                    // Values are written by ordinal, matching the column list built above.
                    var value = dr[i];
                    if (value is null or DBNull)
                    {
                        await writer.WriteNullAsync(ct);
                    }
                    else
                    {
                        await writer.WriteAsync(value, npgsqlTypes[i], ct);
                    }
                }
            }
            // CompleteAsync must run before commit; the writer is then disposed at the end of this
            // block, before the transaction commits.
            await writer.CompleteAsync(ct);
        }

        await tx.CommitAsync(ct);
    }

    private static async Task<string> GlobalAsync(NpgsqlConnection conn, string name, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand("SELECT fnglobalproperty(@name) AS v", conn);
        cmd.Parameters.Add(new NpgsqlParameter("@name", NpgsqlDbType.Text) { Value = name });
        var result = await cmd.ExecuteScalarAsync(ct);
        // A missing property comes back as null or DBNull and becomes "" before unprotecting.
        var raw = result is null or DBNull ? "" : result.ToString() ?? "";
        return GlobalSecretProtector.Unprotect(name, raw);
    }

    /// <summary>Filtre un endpoint staged sur le domaine de l'UPN de chaque élément.</summary>
    internal static string UpnFilterSql(string endpoint)
        => "UPDATE stg_graphjson s\r\n"
           + "SET jsonvalue = coalesce((SELECT jsonb_agg(a.e ORDER BY a.o)\r\n"
           + "                          FROM jsonb_array_elements(s.jsonvalue::text::jsonb) WITH ORDINALITY a(e, o)\r\n"
           + "                          WHERE " + DomainOf("coalesce(a.e->>'userPrincipalName', '')") + " = ANY(@Domains)), '[]'::jsonb)::text\r\n"
           + "WHERE s.runid = @RunId AND s.endpoint = '" + endpoint + "'\r\n"
           + "RETURNING jsonb_array_length(s.jsonvalue::text::jsonb);";
}
