namespace Api.HostedServices;

using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Persistence;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Applies one validated release to the local database, in order: objects,
/// indexes, index retirements, column retirements, then data. Object files are
/// idempotent and simply re-run, which is what makes the apply replay-safe — a
/// second delivery of the same release converges to the same state.
/// <list type="bullet">
///   <item>An identity added to an existing column has its sequence set to
///   the column's current maximum.</item>
///   <item>Dependents whose column sets changed are not tracked through
///   <c>pg_depend</c>; we ask the database, and retry with a cascade when it refuses.</item>
///   <item>Each object is its own operation and a failure is counted, never
///   allowed to strand the whole release behind one bad statement.</item>
/// </list>
/// </summary>
public sealed class ReleaseApplier
{
    private readonly ILogger _log;
    private readonly PgConnectionFactory _pg;
    /// <summary>
    /// The callback takes a file and its manifest hash. A null or empty result always means not
    /// fetched or not matching, never an empty file.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<string?>> _fetchFile;
    /// <summary>
    /// When false, supersede only reports: pairs are listed, but nothing is repointed or retired.
    /// </summary>
    private readonly bool _supersedeApply;

    /// <summary>
    /// This yields the column name only when the primary key is exactly one integer, bigint or
    /// smallint column; otherwise callers get null. The scoped load and supersede both compare that
    /// key with 0.
    /// </summary>
    private const string SinglePkSql = @"
SELECT a.attname FROM pg_index i
JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = ANY(i.indkey)
WHERE i.indrelid = @q::regclass AND i.indisprimary
      AND (SELECT count(*) FROM unnest(i.indkey)) = 1
      AND format_type(a.atttypid, NULL) IN ('integer','bigint','smallint')";

    public ReleaseApplier(ILogger log, PgConnectionFactory pg,
        Func<string, string, CancellationToken, Task<string?>> fetchFile,
        bool supersedeApply = false)
    {
        _log = log;
        _pg = pg;
        _fetchFile = fetchFile;
        _supersedeApply = supersedeApply;
    }

    /// <summary>
    /// Every site-local column a brought-in table carries, with the value a
    /// release row gets when the site has none for it. Columns a site does
    /// not have are simply absent from the generated set-based pass, so adding
    /// a column is cheap and never edits the apply.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Column, string Default)[]> SiteStateColumns =
        new Dictionary<string, (string, string)[]>(StringComparer.OrdinalIgnoreCase)
        {
            // A collection's itemcount is how many rows belong to it on this
            // site. Shipping the release's count would undo it.
            ["a_collection"] = new[] { ("itemcount", "0") },

            // The application a group is currently running, and the risk
            // rolled up from its members. Both are derived on this site.
            ["appgroup"] = new[]
            {
                ("currentapplication", "''"), ("currentapplicationfixed", "false"),
                ("onestate", "false"), ("risk", "0"),
            },

            // Every scheduled thing's "when it last ran". error travels with
            // it: a stale message beside a fresh "ran" time would describe a
            // run that never happened.
            ["sys_event"] = new[] { ("lastrun", "NULL"), ("error", "''") },
            ["sys_agent"] = new[] { ("lastrun", "NULL") },
        };

    /// <summary>
    /// Tables where a release row that conflicts with a row the site already
    /// has is dropped, and the site's row is kept.
    /// </summary>
    public static readonly IReadOnlySet<string> SiteRowsWin = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cmdb_status_map",
    };

    /// <summary>
    /// This matches only a non-UNIQUE index on public, with the index and table each either a
    /// double-quoted identifier or a lower-case unquoted one. Anything else fails to match and is
    /// refused by the caller.
    /// </summary>
    private static readonly Regex PlainIndexDef = new(
        @"^CREATE INDEX (?<name>""(?:[^""]|"""")+""|[a-z_][a-z0-9_$]*) ON (?:ONLY )?public\.(?<table>""(?:[^""]|"""")+""|[a-z_][a-z0-9_$]*) USING (?<rest>.+)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// The counters are public fields, incremented in place during one apply.
    /// </summary>
    public sealed class Result
    {
        public int ObjUnchanged;
        public int CodeApplied;
        public int TablesCreated;
        public int TablesAltered;
        public int TablesRebuilt;
        public int ObjFailed;
        public int DataApplied;
        public int DataSkipped;
        public int DataFailed;
        public int SupersededRows;
        public int RemappedRefs;
        public int RetiredColumns;
        public int RetirementsRefused;
        public int IndexesCreated;
        public int IndexesRetired;
        public int IndexRetirementsRefused;
        /// <summary>
        /// Only failed objects and failed data count. Refusals, skips, structural notes and
        /// supersede problems do not.
        /// </summary>
        public bool AnyFailure => ObjFailed > 0 || DataFailed > 0;
        public readonly List<string> Structural = new();
        public readonly List<string> Failures = new();
        /// <summary>Each superseded row as "table: oldId -> newId (key)".</summary>
        public readonly List<string> Superseded = new();
    }

    /// <summary>
    /// One connection carries the whole apply, because check_function_bodies and
    /// session_replication_role are session settings that later steps depend on. Failures are
    /// counted in the result, not thrown; cancellation still propagates.
    /// </summary>
    public async Task<Result> ApplyAsync(ReleaseManifest m, CancellationToken ct)
    {
        var r = new Result();
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Function bodies are parsed on CREATE. The live database can
        // legitimately have functions that reference a view or column that is
        // about to change, so body checks are deferred to call time.
        await conn.ExecuteAsync("SET check_function_bodies = off");

        // Objects come first, because the index and retirement steps look up tables this step may
        // have just created.
        await ApplyObjectsAsync(conn, m, r, ct);

        // Indexes run before data, so the release's rows arrive in a table
        // whose shipped indexes are already in place.
        var indexShort = await ApplyIndexesAsync(conn, m, r, ct);

        // An index the release retires is dropped here, before data, and
        // skipped for any table whose shipped indexes could not all be built.
        await ApplyIndexRetirementsAsync(conn, m, r, indexShort, ct);

        // Column retirements precede the data load because the load builds its column list from
        // the live table, so a column dropped here is in no INSERT.
        await ApplyRetirementsAsync(conn, m, r, ct);
        await ApplyDataAsync(conn, m, r, ct);

        // The product's own refresh, last, so it reflects what was just
        // loaded. Each step is optional — a build that predates one simply
        // is not there.
        await RunStockStepsAsync(conn, r, ct);

        return r;
    }

    /// <summary>
    /// Pulls the part after ON out of a <c>CREATE [UNIQUE] INDEX</c>
    /// definition — the table, access method and key list — so two indexes
    /// that differ only in name compare equal.
    /// </summary>
    private static string? IndexBody(string def)
    {
        // An empty definition yields null, and the caller then matches it against no live index.
        if (string.IsNullOrEmpty(def)) return null;
        // pg_get_indexdef writes the table schema-qualified: 'CREATE INDEX ix_a ON public.t USING
        // btree (x)' gives 'public.t USING btree (x)'. Shipped definitions must also say
        // 'public.', so both sides compare in the same form.
        var m = Regex.Match(def, @"^CREATE (?:UNIQUE )?INDEX (?:""(?:[^""]|"""")+""|\S+) ON (?<body>.+)$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
        return m.Success ? m.Groups["body"].Value.Trim() : null;
    }

    /// <summary>
    /// This strips one layer of double quotes and undoes doubled quotes, so "a""b" becomes a"b. An
    /// unquoted name is returned as written, with no case folding.
    /// </summary>
    private static string Unquote(string ident) =>
        ident.Length >= 2 && ident[0] == '"' && ident[^1] == '"'
            ? ident[1..^1].Replace("\"\"", "\"") : ident;

    /// <summary>
    /// Builds each shipped index that is not already there, matched by body
    /// rather than by name — a site may have renamed one, and a matching body
    /// is the same index as far as a query is concerned. Returns the short
    /// table names whose shipped indexes are not all in place, which is what
    /// holds back an index retirement on that table.
    /// </summary>
    private async Task<HashSet<string>> ApplyIndexesAsync(NpgsqlConnection conn, ReleaseManifest m, Result r, CancellationToken ct)
    {
        // Every path that leaves a shipped index missing adds to this set: table absent,
        // definition refused, name clash, build failure, or table not inspected.
        var shortTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var indexed = (m.Objects ?? new())
            .Where(o => string.Equals((o.Type ?? "").Trim(), "Table", StringComparison.OrdinalIgnoreCase)
                        && (o.Indexes?.Count ?? 0) > 0)
            .ToList();

        foreach (var o in indexed)
        {
            ct.ThrowIfCancellationRequested();
            // This is lower-cased, and the table check below is ordinal, so a definition that
            // quotes the table name with capitals is refused.
            var tbl = (o.Name ?? "").Trim().ToLowerInvariant();
            var q = "public." + QIdent(tbl);
            try
            {
                // A table that is not here has none of its shipped indexes, so it also holds back
                // its index retirements.
                if (await conn.ExecuteScalarAsync<string?>(
                        "SELECT to_regclass(@q)::text", new { q }) == null) { shortTables.Add(tbl); continue; }

                // This includes invalid indexes, which an interrupted concurrent build leaves
                // behind; only valid ones count as present below.
                var live = (await conn.QueryAsync<LiveIndexRow>(@"
                    SELECT ic.relname AS Name, pg_get_indexdef(i.indexrelid) AS Def, i.indisvalid AS Valid
                    FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid
                    WHERE i.indrelid = @q::regclass", new { q })).ToList();

                foreach (var i in o.Indexes!)
                {
                    ct.ThrowIfCancellationRequested();
                    var def = (i.Definition ?? "").Trim();
                    var name = (i.Name ?? "").Trim();
                    var label = $"index {name} on {tbl}";

                    // Anything but a plain index on this table is not applied here.
                    // This is the injection boundary for the identifiers below.
                    var defMatch = PlainIndexDef.Match(def);
                    // A semicolon anywhere rejects the definition, so no second statement can ride
                    // along. The index and table names must equal the manifest's exactly after
                    // unquoting.
                    if (!defMatch.Success || def.Contains(';')
                        || !string.Equals(Unquote(defMatch.Groups["name"].Value), name, StringComparison.Ordinal)
                        || !string.Equals(Unquote(defMatch.Groups["table"].Value), tbl, StringComparison.Ordinal))
                    {
                        r.Structural.Add($"{label}: REFUSED — the definition is not a plain CREATE INDEX on this table");
                        shortTables.Add(tbl); continue;
                    }

                    var body = IndexBody(def);
                    // Bodies compare ordinally, so only a definition identical apart from its name
                    // counts as present.
                    if (body != null && live.Any(l => l.Valid && string.Equals(IndexBody(l.Def ?? ""), body, StringComparison.Ordinal)))
                        continue;   // already there, possibly under another name

                    var existing = live.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.Ordinal));
                    // A name is unique in the schema, so one that another table's index holds would
                    // make IF NOT EXISTS below skip the build.
                    if (existing is { Valid: true } || (existing == null && await conn.ExecuteScalarAsync<string?>(
                            "SELECT to_regclass(@n)::text", new { n = "public." + QIdent(name) }) != null))
                    {
                        // A valid index of the same name and a different body is
                        // almost certainly the site's own. Leave it and say so.
                        r.Structural.Add($"{label}: SKIPPED — this site has a different index or relation of that name; left alone");
                        shortTables.Add(tbl); continue;
                    }

                    // The definition is known to begin with "CREATE INDEX ". Cutting that prefix
                    // and putting CREATE INDEX CONCURRENTLY IF NOT EXISTS in front keeps the rest
                    // verbatim.
                    try
                    {
                        // An invalid index of that name is what a failed
                        // earlier build leaves behind; replace it.
                        if (existing is { Valid: false })
                        {
                            // DROP and CREATE INDEX CONCURRENTLY cannot run inside a transaction
                            // block, so these statements run on the bare connection and must stay
                            // outside any transaction.
                            await conn.ExecuteAsync(
                                $"DROP INDEX CONCURRENTLY IF EXISTS public.{QIdent(name)}", commandTimeout: 600);
                        }

                        // CONCURRENTLY, so writes to the table are not blocked
                        // while the index builds.
                        await conn.ExecuteAsync(
                            "CREATE INDEX CONCURRENTLY IF NOT EXISTS " + def["CREATE INDEX ".Length..],
                            commandTimeout: 3600);
                        r.IndexesCreated++;
                        r.Structural.Add($"{label}: CREATED");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        shortTables.Add(tbl);
                        r.Structural.Add($"{label}: could not be built -> re-apply ({ex.Message})");
                        _log.LogWarning(ex, "Release apply: {Label} could not be built.", label);
                        // Drop the fragment a concurrent build leaves behind, or
                        // the next run would look "already there" and never retry.
                        try { await conn.ExecuteAsync($"DROP INDEX CONCURRENTLY IF EXISTS public.{QIdent(name)}", commandTimeout: 600); }
                        catch { }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // We did not get to look, so say that rather than "all in
                // place" — and treat the table as not in place.
                shortTables.Add(tbl);
                r.Structural.Add($"indexes on {tbl}: not checked ({ex.Message})");
            }
        }
        return shortTables;
    }

    /// <summary>
    /// An index name as a manifest delivers one: letters, digits, underscore
    /// and hyphen. Checked before a row is trusted to name something to DROP,
    /// because the name is spliced into DDL.
    /// </summary>
    private static bool IsIndexName(string s) =>
        !string.IsNullOrWhiteSpace(s) && s.Length <= 63
        && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-');

    /// <summary>
    /// Drops each named index the release retires, where its table shipped.
    /// Refused — and left in place — when the table is not part of this
    /// release, when the release also ships the index, or when the index is
    /// unique, a key or backs a constraint.
    /// </summary>
    private async Task ApplyIndexRetirementsAsync(NpgsqlConnection conn, ReleaseManifest m, Result r,
        HashSet<string> indexShort, CancellationToken ct)
    {
        // Entries with a blank table or index are dropped silently and not counted as refused.
        var wanted = (m.IndexRetirements ?? new()).Where(x => !string.IsNullOrWhiteSpace(x.Table)
            && !string.IsNullOrWhiteSpace(x.Index)).ToList();
        if (wanted.Count == 0) return;

        // Keys are case-insensitive; when the manifest lists a table twice, the first entry is the
        // one checked.
        var shipped = (m.Objects ?? new()).Where(o => string.Equals((o.Type ?? "").Trim(), "Table", StringComparison.OrdinalIgnoreCase))
            .GroupBy(o => (o.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var x in wanted)
        {
            ct.ThrowIfCancellationRequested();
            var tbl = x.Table.Trim().ToLowerInvariant();
            // Lowercased because an unquoted identifier is folded by the
            // server before it is stored.
            var idx = x.Index.Trim().ToLowerInvariant();
            var label = $"index retirement {tbl}.{idx}";
            try
            {
                if (!IsPlainIdent(tbl) || !IsIndexName(idx))
                {
                    // The name goes straight into DDL.
                    r.Structural.Add($"{label}: REFUSED — name is not a plain identifier");
                    r.IndexRetirementsRefused++;
                    continue;
                }
                if (!shipped.TryGetValue(tbl, out var tblObj))
                {
                    r.Structural.Add($"{label}: SKIPPED — {tbl} is not a table in this release");
                    r.IndexRetirementsRefused++;
                    continue;
                }
                if ((tblObj.Indexes ?? new()).Any(i => string.Equals((i.Name ?? "").Trim(), idx, StringComparison.OrdinalIgnoreCase)))
                {
                    r.Structural.Add($"{label}: REFUSED — this release also ships it");
                    r.IndexRetirementsRefused++;
                    continue;
                }
                if (indexShort.Contains(tbl))
                {
                    // Not while the table's own shipped indexes are missing.
                    r.Structural.Add($"{label}: KEPT — {tbl}'s shipped indexes are not all in place yet; the next update retires it");
                    r.IndexRetirementsRefused++;
                    continue;
                }

                var q = "public." + QIdent(tbl);
                // A missing table is passed over without counting a refusal, as is an index not
                // found below.
                if (await conn.ExecuteScalarAsync<string?>("SELECT to_regclass(@q)::text", new { q }) == null)
                    continue;   // the table is not on this site

                // The index is matched by lower(relname), so the lookup finds it whatever case it
                // was created in, and it is dropped by the name it is stored under.
                var kind = await conn.QueryFirstOrDefaultAsync<IndexKindRow>(@"
                    SELECT ic.relname AS Name, i.indisunique AS IsUnique, i.indisprimary AS IsPrimary,
                           EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = i.indexrelid) AS BacksConstraint
                    FROM pg_index i JOIN pg_class ic ON ic.oid = i.indexrelid
                    WHERE i.indrelid = @q::regclass AND lower(ic.relname) = @idx",
                    new { q, idx });
                if (kind == null) continue;
                // A retirement never drops a unique, primary-key or constraint-backed index, since
                // that would change what the table enforces.
                if (kind.IsUnique || kind.BacksConstraint || kind.IsPrimary)
                {
                    r.Structural.Add($"{label}: REFUSED — it is unique, a key or backs a constraint");
                    r.IndexRetirementsRefused++;
                    continue;
                }

                await conn.ExecuteAsync(
                    $"DROP INDEX CONCURRENTLY IF EXISTS public.{QIdent(kind.Name)}", commandTimeout: 600);
                r.IndexesRetired++;
                var since = string.IsNullOrWhiteSpace(x.Since) ? "" : $" (retired in {x.Since})";
                r.Structural.Add($"{label}: DROPPED{since}");
                _log.LogInformation("Release apply: {Label} dropped{Since}.", label, since);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                r.Structural.Add($"{label}: not dropped ({ex.Message})");
                r.IndexRetirementsRefused++;
            }
        }
    }

    /// <summary>
    /// Drops each listed column, but only when nothing still references it:
    /// a view whose stored query names it, a function that does, or a
    /// sys_event row whose code does.
    /// <para>
    /// Refusal is logged and left to the next release, not failed —
    /// "still in use" is the state we are cleaning up, not a problem. When a
    /// column with more than one distinct value goes, its contents are
    /// archived first into a table whose name the DBA can read off the log.
    /// </para>
    /// </summary>
    private async Task ApplyRetirementsAsync(NpgsqlConnection conn, ReleaseManifest m, Result r, CancellationToken ct)
    {
        var wanted = (m.Retirements ?? new()).Where(x => !string.IsNullOrWhiteSpace(x.Table)
            && !string.IsNullOrWhiteSpace(x.Column)).ToList();
        if (wanted.Count == 0) return;

        // Only a column of a table this release ships.
        var shipped = (m.Objects ?? new()).Where(o => string.Equals((o.Type ?? "").Trim(), "Table", StringComparison.OrdinalIgnoreCase))
            .GroupBy(o => (o.Name ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // This is looked up once, and sys_event code is searched only when that table exists.
        var eventsExist = await ObjectExistsAsync(conn, "sys_event", ct);

        foreach (var x in wanted)
        {
            ct.ThrowIfCancellationRequested();
            // No lower-casing here: the shipped lookup is case-insensitive, and q below is built
            // from the lower-cased name.
            var tbl = x.Table.Trim();
            var col = x.Column.Trim();
            var label = $"{tbl}.{col}";
            try
            {
                // Names travel into generated DDL, so refuse anything that is
                // not a plain identifier before it can matter.
                if (!IsPlainIdent(tbl) || !IsPlainIdent(col))
                {
                    r.Structural.Add($"retirement {label}: REFUSED — name is not a plain identifier");
                    r.RetirementsRefused++;
                    continue;
                }
                if (!shipped.TryGetValue(tbl, out var tblObj))
                {
                    // Not a table of this release: we do not have its
                    // definition in front of us, so we do not drop.
                    r.Structural.Add($"retirement {label}: SKIPPED — {tbl} is not a table in this release");
                    r.RetirementsRefused++;
                    continue;
                }

                var q = "public." + QIdent(tbl.ToLowerInvariant());
                if (await conn.ExecuteScalarAsync<string?>("SELECT to_regclass(@q)::text", new { q }) == null)
                    continue;   // the table is not on this site

                // Catalogue-qualified on purpose: a column merely named the
                // same elsewhere must not read as this one. The column is then
                // archived, counted and dropped by the name it is stored under.
                var has = await conn.ExecuteScalarAsync<string?>(@"SELECT attname FROM pg_attribute
                                      WHERE attrelid = @q::regclass AND attnum > 0 AND NOT attisdropped
                                        AND lower(attname) = lower(@col) ORDER BY attname = @col DESC LIMIT 1", new { q, col });
                if (has == null) continue;   // already retired
                col = has;

                // Views are checked too, although DROP COLUMN without CASCADE fails on them
                // anyway. Function bodies and sys_event code are not tracked by the database and
                // would break only when run.
                var refs = await ReferencesToColumnAsync(conn, q, tbl, col, eventsExist, ct);
                if (refs.Count > 0)
                {
                    // At most six references are named. Nine references read as six names followed
                    // by "(+3 more)".
                    var cause = $"retirement {label}: REFUSED — still referenced by {string.Join(", ", refs.Take(6))}"
                              + (refs.Count > 6 ? $" (+{refs.Count - 6} more)" : "")
                              + ". Repoint these, then the next update will retire it.";
                    _log.LogWarning("Release apply: {Note}", cause);
                    r.Structural.Add(cause);
                    r.RetirementsRefused++;
                    continue;
                }

                // Archived before the drop, so the loss is restorable. The
                // manifest tells us which columns are the key; without one
                // there is no way to archive a column restorably, so it is
                // refused, not dropped.
                var card = await ColumnCardinalityAsync(conn, q, col, ct);
                // NULL counts as one value of its own, so only a column that is all NULL or holds
                // one value everywhere (Distinct 0 or 1) is dropped without an archive.
                if (card.Distinct > 1)
                {
                    // Key names that are not plain identifiers are left out; if none remain, the
                    // retirement is refused.
                    var pk = (tblObj.Pk ?? new()).Where(IsPlainIdent).ToList();
                    if (pk.Count == 0)
                    {
                        var cause = $"retirement {label}: REFUSED — {card.Rows} row(s), {card.Distinct} distinct "
                                  + "value(s) and no primary key in the manifest, so the values cannot be archived restorably.";
                        _log.LogWarning("Release apply: {Note}", cause);
                        r.Structural.Add(cause);
                        r.RetirementsRefused++;
                        continue;
                    }
                    // The same table, column and UTC day give the same name, so a rerun that day
                    // finds and reuses the archive instead of failing on CREATE.
                    var bak = ArchiveName(tbl, col);
                    if (await ObjectExistsAsync(conn, bak, ct))
                    {
                        r.Structural.Add($"retirement {label}: archive {bak} already exists — reusing it");
                    }
                    else
                    {
                        // The key columns plus the retired column are enough to put each value
                        // back on its row.
                        var keyList = string.Join(", ", pk.Select(QIdent).Append(QIdent(col)));
                        await conn.ExecuteAsync(
                            $"CREATE TABLE {QIdent(bak)} AS SELECT {keyList} FROM {q}", commandTimeout: 900);
                        r.Structural.Add($"retirement {label}: archived {card.Rows} row(s) to {bak}");
                    }
                }

                await conn.ExecuteAsync("ALTER TABLE " + q + " DROP COLUMN " + QIdent(col), commandTimeout: 900);
                r.RetiredColumns++;
                var since = string.IsNullOrWhiteSpace(x.Since) ? "" : $" (retired in {x.Since})";
                _log.LogInformation("Release apply: retired column {Label}{Since}.", label, since);
                r.Structural.Add($"retirement {label}: DROPPED{since}");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // This counts as an object failure, so a retirement that errors sets AnyFailure,
                // unlike a refusal.
                RecordFail(r, "retirement", label, ex);
            }
        }
    }

    /// <summary>
    /// Every object that still names <paramref name="col"/> of
    /// <paramref name="tbl"/>, in the three places a retirement has to look:
    /// views (by dependency, which is authoritative — a stored query is
    /// parsed), functions and sys_event code (both held as text, where
    /// parsing would be excessive for what is a guard).
    /// <para>A word-boundary match in a body can be a substring of something
    /// else; for a guard, refusing is the right direction to err.</para>
    /// </summary>
    private static async Task<List<string>> ReferencesToColumnAsync(NpgsqlConnection conn, string q,
        string tbl, string col, bool eventsExist, CancellationToken ct)
    {
        var found = new List<string>();

        // The table's own rewrite rules are excluded, and each view is named once however many of
        // its columns use this one.
        found.AddRange(await conn.QueryAsync<string>(new CommandDefinition(@"SELECT DISTINCT 'view ' || v.relname
                FROM pg_depend d
                JOIN pg_rewrite rw ON rw.oid = d.objid
                JOIN pg_class   v  ON v.oid  = rw.ev_class
                JOIN pg_attribute a ON a.attrelid = d.refobjid AND a.attnum = d.refobjsubid
               WHERE d.refobjid = @q::regclass AND d.refobjsubid > 0
                 AND lower(a.attname) = lower(@col)
                 AND v.oid <> @q::regclass",
            new { q, col }, cancellationToken: ct)));

        // \m and \M are PostgreSQL word-start and word-end anchors, and ~* is case-insensitive.
        // col and tbl arrive as plain identifiers, so they carry no regex metacharacters. Both
        // names must appear. Kinds f and p are functions and procedures.
        found.AddRange(await conn.QueryAsync<string>(new CommandDefinition(@"SELECT DISTINCT 'function ' || p.proname
                FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace
               WHERE n.nspname = 'public' AND p.prokind IN ('f','p')
                 AND pg_get_functiondef(p.oid) ~* ('\m' || @col || '\M')
                 AND pg_get_functiondef(p.oid) ~* ('\m' || @tbl || '\M')",
            new { col, tbl }, cancellationToken: ct)));

        if (eventsExist)
        {
            found.AddRange(await conn.QueryAsync<string>(new CommandDefinition(@"SELECT DISTINCT 'sys_event ' || e.eventid::text
                    FROM sys_event e
                   WHERE e.sql::text ~* ('\m' || @col || '\M')
                     AND e.sql::text ~* ('\m' || @tbl || '\M')",
                new { col, tbl }, cancellationToken: ct)));
        }

        return found;
    }

    private static async Task<Cardinality> ColumnCardinalityAsync(NpgsqlConnection conn, string q,
        string col, CancellationToken ct)
    {
        return await conn.QueryFirstAsync<Cardinality>(new CommandDefinition(
            "SELECT count(*)::bigint AS \"Rows\", (count(DISTINCT " + QIdent(col) + ") + (count(*) > count(" + QIdent(col) + "))::int)::bigint AS \"Distinct\" FROM " + q,
            commandTimeout: 900, cancellationToken: ct));
    }

    /// <summary>
    /// Table Asset with column Code gives _retired_asset_code_ followed by the UTC yyyyMMdd. The
    /// name is cut to 63 characters so the name checked for existence is the one PostgreSQL stores;
    /// a long pair can lose its date.
    /// </summary>
    private static string ArchiveName(string tbl, string col)
    {
        // Dated, so the archive name says when the column was retired.
        var name = $"_retired_{tbl.ToLowerInvariant()}_{col.ToLowerInvariant()}_{DateTime.UtcNow:yyyyMMdd}";
        return name.Length <= 63 ? name : name[..63];
    }

    /// <summary>
    /// Only letters, digits and underscore, at most 63 characters, so such a name carries no quote
    /// and no regex metacharacter.
    /// </summary>
    private static bool IsPlainIdent(string s) =>
        !string.IsNullOrWhiteSpace(s) && s.Length <= 63
        && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>
    /// to_regclass returns NULL for a missing relation instead of raising. The name is lower-cased
    /// and not quoted, matching how an unquoted name is stored.
    /// </summary>
    private static async Task<bool> ObjectExistsAsync(NpgsqlConnection conn, string name, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT to_regclass(@n)::text", new { n = "public." + name.ToLowerInvariant() }, cancellationToken: ct)) != null;

    private async Task ApplyObjectsAsync(NpgsqlConnection conn, ReleaseManifest m, Result r, CancellationToken ct)
    {
        // OrderBy is stable, so objects with equal Order keep their manifest order.
        var objs = (m.Objects ?? new()).OrderBy(v => v.Order).ToList();
        var deferredViews = new List<ManifestObject>();
        var deferredFunctions = new List<ManifestObject>();

        foreach (var o in objs)
        {
            ct.ThrowIfCancellationRequested();
            var name = (o.Name ?? "").Trim();
            var type = (o.Type ?? "").Trim();
            // Entries without a name or file are skipped without being counted.
            if (name.Length == 0 || string.IsNullOrEmpty(o.File)) continue;

            try
            {
                // Any type other than sequence, table, view or trigger is applied as a function.
                switch (type.ToLowerInvariant())
                {
                    // A sequence file is idempotent, so it is just re-run.
                    case "sequence":
                        await ExecFileAsync(conn, o, ct);
                        r.CodeApplied++;
                        break;

                    case "table":
                        await ApplyTableAsync(conn, o, name, r, ct);
                        break;

                    case "view":
                        // No content check, deliberately: view text round-trips
                        // through pg_get_viewdef and always differs from the
                        // file. CREATE OR REPLACE is a no-op for the identical ones.
                        if (await TryExecFileAsync(conn, o, ct)) r.CodeApplied++;
                        else deferredViews.Add(o);
                        break;

                    case "trigger":
                        await ApplyTriggerAsync(conn, o, ct);
                        r.CodeApplied++;
                        break;

                    default:                    // functions
                        try
                        {
                            // The file is idempotent, so re-creating an
                            // identical function changes nothing.
                            await ApplyFunctionAsync(conn, o, name, ct);
                            r.CodeApplied++;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            // Usually a function that calls another function
                            // defined later in this same run. Second pass.
                            deferredFunctions.Add(o);
                        }
                        break;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only sequences, tables and triggers reach this catch; views and functions defer
                // instead.
                RecordFail(r, type, name, ex);
            }
        }

        // Up to eight passes each. A view depending on another view is
        // resolved by retrying in dependency order; what is left after that
        // gets the cascade.
        var pass = 0;
        // pass++ < 8 allows at most eight retry passes, and a pass that applies nothing ends the
        // loop early.
        while (deferredViews.Count > 0 && pass++ < 8)
        {
            ct.ThrowIfCancellationRequested();
            var still = new List<ManifestObject>();
            foreach (var o in deferredViews)
                if (await TryExecFileAsync(conn, o, ct)) r.CodeApplied++;
                else still.Add(o);
            if (still.Count == deferredViews.Count) break;   // no progress
            deferredViews = still;
        }
        // What is still left is dropped with CASCADE and recreated in one
        // transaction; if that fails too, it is reported as failed.
        foreach (var o in deferredViews)
        {
            var name = (o.Name ?? "").Trim();
            try
            {
                // The file is fetched again, so the same hash check applies on the cascade path.
                var sql = await _fetchFile(o.File!, o.Hash!, ct);
                if (string.IsNullOrEmpty(sql))
                    throw new InvalidOperationException($"could not fetch {o.File}, or its contents did not match the manifest; {name} was left as it was");

                // If the CREATE fails, disposing the uncommitted transaction rolls back the DROP,
                // so the old view and its dependents stay as they were.
                await using var tx = await conn.BeginTransactionAsync(ct);
                try
                {
                    // CASCADE because a view whose column set changed cannot
                    // be replaced in place while other objects depend on it.
                    await conn.ExecuteAsync("DROP VIEW IF EXISTS public." + QIdent(name) + " CASCADE", transaction: tx);
                    await conn.ExecuteAsync(sql, transaction: tx, commandTimeout: 300);
                    await tx.CommitAsync(ct);
                    r.CodeApplied++;
                    // This is a warning because CASCADE also removed whatever depended on the old
                    // view.
                    _log.LogWarning("Release apply: view {Name} recreated via DROP CASCADE (column set changed).", name);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { RecordFail(r, "View", name, ex); }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { RecordFail(r, "View", name, ex); }
        }

        // Functions defined earlier in the bundle's sort order can reference
        // objects that come later. Same bounded passes as views. The
        // signature-change retry lives in ApplyFunctionAsync itself, so it
        // covers these too.
        var fpass = 0;
        // Functions are retried only after the views have had their passes.
        while (deferredFunctions.Count > 0 && fpass++ < 8)
        {
            ct.ThrowIfCancellationRequested();
            var still = new List<ManifestObject>();
            foreach (var o in deferredFunctions)
                try
                {
                    await ApplyFunctionAsync(conn, o, (o.Name ?? "").Trim(), ct);
                    r.CodeApplied++;
                }
                catch (OperationCanceledException) { throw; }
                catch { still.Add(o); }

            if (still.Count == deferredFunctions.Count)
            {
                deferredFunctions = still;
                break;   // no progress this pass
            }
            deferredFunctions = still;
        }

        // Whatever is left after progress stopped is the genuine failure.
        foreach (var fn in deferredFunctions)
        {
            var name = (fn.Name ?? "").Trim();
            try
            {
                await ApplyFunctionAsync(conn, fn, name, ct);
                r.CodeApplied++;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                RecordFail(r, "Function", name, ex);
            }
        }
    }

    /// <summary>
    /// Creates the table, or brings an existing one up to the manifest. The
    /// two are not the same operation and must not be treated as one.
    /// </summary>
    private async Task ApplyTableAsync(NpgsqlConnection conn, ManifestObject o, string name, Result r, CancellationToken ct)
    {
        // The name is lower-cased to match how an unquoted CREATE TABLE in the file stores it.
        var q = "public." + QIdent(name.ToLowerInvariant());

        // Names are qualified and tested with to_regclass rather than matched
        // by table_name, which has no schema.
        if (await conn.ExecuteScalarAsync<string?>("SELECT to_regclass(@q)::text", new { q }) == null)
        {
            // A new table comes entirely from its file; the column, key and unique steps below
            // never run for it.
            await ExecFileAsync(conn, o, ct);
            r.TablesCreated++;
            return;
        }

        // ---- Existing table: add what is missing -------------------------
        // Columns only, and only by ADD. Removing a column is a deliberate
        // act with its own archive step — never a side effect of comparing
        // two definitions. Computed columns are not added here.
        var live = (await conn.QueryAsync<string>(@"SELECT a.attname FROM pg_attribute a
              WHERE a.attrelid = @q::regclass AND a.attnum > 0 AND NOT a.attisdropped", new { q })).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = 0;
        foreach (var c in o.Columns ?? new())
        {
            if (c.Computed) continue;
            var col = (c.Name ?? "").Trim();
            // The check is case-insensitive, so a manifest column differing only in case from a
            // live one counts as present.
            if (col.Length == 0 || live.Contains(col)) continue;

            var stmt = $"ALTER TABLE {q} ADD COLUMN {QIdent(col)} {c.Type}";
            // An identity column is NOT NULL, and PostgreSQL fills existing rows from the new
            // sequence, so this works on a table that has rows.
            var id = IdentityClause(c);
            if (id != null)
                stmt += " NOT NULL " + id;
            else if (c.Nullable) stmt += " NULL";
            else if (!string.IsNullOrEmpty(c.Default)) stmt += " NOT NULL DEFAULT " + c.Default;
            else if (await conn.ExecuteScalarAsync<long>($"SELECT count(*) FROM {q}") == 0) stmt += " NOT NULL";
            else
            {
                // NOT NULL with nothing to fill it on a non-empty table would
                // abort mid-release. Add NULL-able so the release keeps moving,
                // and say exactly which column so it can be reviewed.
                stmt += " NULL";
                r.Structural.Add($"{name}.{col}: NOT NULL no default, table has rows -> added NULL (review)");
            }

            await conn.ExecuteAsync(stmt, commandTimeout: 300);
            added++;
        }
        // TablesAltered counts alterations, not tables: the identity, key and unique steps below
        // each add to it for the same table.
        if (added > 0) r.TablesAltered++;

        // A column that EXISTS is not the same as one that MEANS, so a column
        // the manifest declares as an identity is given one when the live
        // column has neither an identity nor a default. This runs before the
        // data load.
        foreach (var c in (o.Columns ?? new()).Where(x => !x.Computed))
        {
            var id = IdentityClause(c);
            if (id == null) continue;
            var col = (c.Name ?? "").Trim();
            if (col.Length == 0) continue;

            var state = await conn.QueryFirstOrDefaultAsync<ColState>(@"SELECT a.attname AS Name, a.attidentity::text AS Ident, a.attnotnull AS NotNull,
                         (ad.adbin IS NOT NULL) AS HasDefault
                  FROM pg_attribute a
                  LEFT JOIN pg_attrdef ad ON ad.adrelid = a.attrelid AND ad.adnum = a.attnum
                  WHERE a.attrelid = @q::regclass AND a.attnum > 0 AND NOT a.attisdropped
                    AND lower(a.attname) = lower(@col)", new { q, col });
            // attidentity is empty for a non-identity column. A column with any default, a serial
            // one included, is left as it is.
            if (state == null || state.Ident != "" || state.HasDefault) continue; // absent, or already has one
            col = state.Name;   // matched in any case; altered by the name it is stored under

            if (!state.NotNull)
            {
                // ADD IDENTITY requires a NOT NULL column. Name it once and
                // leave it to the site.
                r.Structural.Add($"{name}.{col}: manifest has an identity but the live column is NULL-able -> not added (review)");
                continue;
            }

            try
            {
                await conn.ExecuteAsync($"ALTER TABLE {q} ALTER COLUMN {QIdent(col)} ADD {id}", commandTimeout: 300);
                // Without this the new sequence starts at 1 and collides with existing keys. MAX
                // 120 makes the next value 121; an empty table gives 0, raised to 1, so the first
                // value is 2.
                await conn.ExecuteAsync(
                    $@"SELECT setval(pg_get_serial_sequence('{q}', @col),
                              GREATEST((SELECT COALESCE(MAX({QIdent(col)}), 0) FROM {q}), 1))",
                    new { col }, commandTimeout: 300);
                r.TablesAltered++;
            }
            catch (Exception ex)
            {
                r.Structural.Add($"{name}.{col}: identity could not be added -> inserts omitting it will fail ({ex.Message})");
            }
        }

        // ---- Primary key --------------------------------------------------
        // Added when the manifest declares one and the table has none.
        if ((o.Pk?.Count ?? 0) > 0 && !await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM pg_constraint WHERE conrelid = @q::regclass AND contype = 'p')", new { q }))
        {
            // Key names are quoted as the manifest writes them, with no case folding.
            var cols = string.Join(", ", o.Pk!.Select(QIdent));
            try
            {
                // ADD PRIMARY KEY needs the columns unique and non-NULL, and rows that break that
                // make it fail here.
                await conn.ExecuteAsync($"ALTER TABLE {q} ADD PRIMARY KEY ({cols})", commandTimeout: 300);
                r.TablesAltered++;
            }
            catch (Exception ex)
            {
                r.Structural.Add($"{name}: PRIMARY KEY ({cols}) could not be added -> de-duplicate and re-apply ({ex.Message})");
            }
        }

        // ---- Other UNIQUE indexes ----------------------------------------
        // Created as a unique INDEX rather than a table constraint. Matching
        // is by column SET, not index name, so a unique index that is the
        // same rule under a different name is left alone rather than doubled up.
        if ((o.Uniques?.Count ?? 0) > 0)
        {
            // Each live plain unique index as its sorted, lower-cased column
            // list, to compare with the manifest's.
            var liveUq = (await conn.QueryAsync<string>(@"
                SELECT string_agg(lower(a.attname), ',' ORDER BY lower(a.attname))
                FROM pg_index i
                JOIN LATERAL unnest(i.indkey) WITH ORDINALITY AS k(attnum, ord) ON k.ord <= i.indnkeyatts
                JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = k.attnum
                WHERE i.indrelid = @q::regclass AND i.indisunique
                  AND i.indpred IS NULL AND i.indexprs IS NULL
                GROUP BY i.indexrelid", new { q })).ToHashSet(StringComparer.Ordinal);

            // Names too: an index name taken by another index on this table
            // gets the generated name suffixed instead, so the unique is not
            // left out.
            var liveNames = (await conn.QueryAsync<string>(
                "SELECT c.relname FROM pg_class c JOIN pg_index i ON i.indexrelid = c.oid WHERE i.indrelid = @q::regclass",
                new { q })).Select(s => s.ToLowerInvariant()).ToHashSet();

            // Live uniques count only key columns, since indnkeyatts cuts INCLUDE columns, and
            // partial and expression indexes are left out. The primary key's index is unique too,
            // so a manifest unique on the key columns counts as present.
            foreach (var u in o.Uniques!)
            {
                var cols = (u.Columns ?? new()).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
                if (cols.Count == 0) continue;

                // Columns (Site, Code) become "code,site", the same form the live query builds.
                var set = string.Join(",", cols.Select(c => c.ToLowerInvariant()).OrderBy(c => c, StringComparer.Ordinal));
                if (liveUq.Contains(set)) continue;

                // Without a name, table asset with columns Code and Site gives uq_asset_code_site.
                var iname = (u.Name ?? ("uq_" + name + "_" + string.Join("_", cols))).ToLowerInvariant();
                if (liveNames.Contains(iname)) iname += "_u";   // taken by something else already
                var cl = string.Join(", ", cols.Select(QIdent));
                try
                {
                    // After the PK, on purpose: a candidate that duplicates a
                    // new key row is refused here rather than failing the key.
                    await conn.ExecuteAsync(
                        $"CREATE UNIQUE INDEX IF NOT EXISTS {QIdent(iname)} ON {q} ({cl})", commandTimeout: 600);
                    r.TablesAltered++;
                }
                catch (Exception ex)
                {
                    r.Structural.Add($"{name}: UNIQUE INDEX {iname} ({cl}) could not be added -> de-duplicate and re-apply ({ex.Message})");
                }
            }
        }
    }

    /// <summary>
    /// Reinstalls a trigger. Re-running a trigger file unmodified would
    /// collide with the one already live, so the binding of that name on that
    /// table is dropped first.
    /// </summary>
    private async Task ApplyTriggerAsync(NpgsqlConnection conn, ManifestObject o, CancellationToken ct)
    {
        var sql = await _fetchFile(o.File!, o.Hash!, ct);
        if (string.IsNullOrEmpty(sql))
            throw new InvalidOperationException($"could not fetch {o.File}, or its contents did not match the manifest");

        // Drop on the same table the file creates it on: a trigger name is
        // unique per table.
        var m = Regex.Match(sql, @"CREATE\s+(?:CONSTRAINT\s+)?TRIGGER\s+(\S+)\s+.*?\sON\s+(\S+)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // The captured name and table go into DROP TRIGGER as the file writes them. IF EXISTS
        // keeps a first install from failing, and with no match the file runs without a drop.
        if (m.Success)
            await conn.ExecuteAsync("DROP TRIGGER IF EXISTS " + m.Groups[1].Value + " ON " + m.Groups[2].Value);

        await conn.ExecuteAsync(sql, commandTimeout: 300);
    }

    /// <summary>
    /// Creates or redefines a function. When the database refuses the
    /// redefinition (42P13, e.g. a changed return type), the old function is
    /// dropped and the file is run again.
    /// </summary>
    private async Task ApplyFunctionAsync(NpgsqlConnection conn, ManifestObject o, string name, CancellationToken ct)
    {
        var sql = await _fetchFile(o.File!, o.Hash!, ct);
        if (string.IsNullOrEmpty(sql))
            throw new InvalidOperationException($"could not fetch {o.File}, or its contents did not match the manifest");

        try
        {
            await conn.ExecuteAsync(sql, commandTimeout: 300);
        }
        catch (PostgresException ex) when (ex.SqlState == "42P13")
        {
            // The signature read from the file is dropped; when it cannot be
            // read, every function of this name is dropped by the signature
            // the database reports for it.
            var drop = BuildDropSignature(sql);
            if (drop != null)
            {
                // 42P13 is invalid_function_definition. CASCADE also removes objects that depend
                // on the old function.
                await conn.ExecuteAsync("DROP FUNCTION IF EXISTS " + drop + " CASCADE");
            }
            else
            {
                // oid::regprocedure prints the name and argument types in a form DROP FUNCTION
                // accepts, and every overload of the name is dropped.
                var sigs = await conn.QueryAsync<string>(
                    @"SELECT oid::regprocedure::text FROM pg_proc
                      WHERE proname = @n AND pronamespace = 'public'::regnamespace", new { n = name });
                foreach (var sig in sigs)
                    await conn.ExecuteAsync("DROP FUNCTION IF EXISTS " + sig + " CASCADE");
            }
            // A failure here propagates to the caller, which defers or records it.
            await conn.ExecuteAsync(sql, commandTimeout: 300);
            _log.LogWarning("Release apply: function {Name} recreated via DROP (return type changed).", name);
        }
    }

    /// <summary>
    /// Reduces a CREATE FUNCTION statement to its name and argument list,
    /// with argument defaults removed.
    /// </summary>
    private static string? BuildDropSignature(string createSql)
    {
        var m = Regex.Match(createSql, @"\bFUNCTION\s+", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var nameStart = m.Index + m.Length;

        var open = createSql.IndexOf('(', nameStart);
        if (open < 0) return null;
        var nameSql = createSql[nameStart..open].Trim();

        // Counting depth finds the parenthesis that closes the argument list, and unbalanced input
        // yields null.
        int depth = 0, end = open;
        for (; end < createSql.Length; end++)
        {
            if (createSql[end] == '(') depth++;
            else if (createSql[end] == ')') { depth--; if (depth == 0) break; }
        }
        if (depth != 0) return null;

        var inner = createSql[(open + 1)..end];
        var parts = new List<string>();
        int start = 0, parens = 0;
        // Commas split only at the top level, and parens keeps numeric(10,2) whole; k ==
        // inner.Length flushes the last argument. 'public.f(a int DEFAULT 1, b numeric(10,2))'
        // gives 'public.f(a int, b numeric(10,2))', and an empty list gives 'public.f()'.
        for (int k = 0; k <= inner.Length; k++)
        {
            if (k == inner.Length || (inner[k] == ',' && parens == 0))
            {
                var part = inner[start..k];
                var dm = Regex.Match(part, @"\bDEFAULT\b", RegexOptions.IgnoreCase);
                if (dm.Success) part = part[..dm.Index];
                part = part.Trim();
                if (part.Length > 0) parts.Add(part);
                start = k + 1;
            }
            else if (inner[k] == '(') parens++;
            else if (inner[k] == ')') parens--;
        }

        // Argument names stay, since DROP FUNCTION accepts them and matches on types.
        return nameSql + "(" + string.Join(", ", parts) + ")";
    }

    private async Task ExecFileAsync(NpgsqlConnection conn, ManifestObject o, CancellationToken ct)
    {
        var sql = await _fetchFile(o.File!, o.Hash!, ct);
        if (string.IsNullOrEmpty(sql)) throw new InvalidOperationException($"could not fetch {o.File}, or its contents did not match the manifest");
        await conn.ExecuteAsync(sql, commandTimeout: 300);
    }

    /// <summary>
    /// Every error but cancellation is swallowed, so the caller learns only that the run failed.
    /// </summary>
    private async Task<bool> TryExecFileAsync(NpgsqlConnection conn, ManifestObject o, CancellationToken ct)
    {
        try { await ExecFileAsync(conn, o, ct); return true; }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Loads each shipped data file into its table. For sync modes 20 and 30
    /// only the release's own rows (negative single-column integer key) are
    /// replaced, and the site-local columns of those rows are kept across the
    /// reload. Triggers are off for the load (session_replication_role).
    /// </summary>
    private async Task ApplyDataAsync(NpgsqlConnection conn, ReleaseManifest m, Result r, CancellationToken ct)
    {
        // Entries marked Skipped or without a file never load and are not counted.
        var data = (m.Data ?? new())
            .Where(d => string.IsNullOrEmpty(d.Skipped) && !string.IsNullOrEmpty(d.File))
            .ToList();
        if (data.Count == 0) return;

        try
        {
            // The replica role stops ordinary triggers, including those that enforce foreign keys.
            // Tables therefore load in any order, and references are not checked during the load
            // or the supersede pass.
            await conn.ExecuteAsync("SET session_replication_role = replica");
        }
        catch (PostgresException ex) when (ex.SqlState == "42501")
        {
            // 42501 is insufficient_privilege. Nothing loads and supersede does not run; one data
            // failure is counted.
            const string msg = "data load skipped — the application DB role lacks privilege to set session_replication_role. As a superuser run: GRANT SET ON PARAMETER session_replication_role TO <app_role>;  (PostgreSQL 15+).";
            _log.LogError(ex, "Release apply: {Msg}", msg);
            r.Failures.Add("Data: " + msg);
            r.DataFailed++;
            return;
        }

        // The finally resets the role even on failure or cancellation, because the setting
        // outlives this method on the shared connection.
        try
        {
            foreach (var d in data)
            {
                ct.ThrowIfCancellationRequested();
                var tbl = (d.Table ?? "").Trim();
                // An empty table name counts as skipped.
                if (tbl.Length == 0) { r.DataSkipped++; continue; }

                var phys = tbl.ToLowerInvariant();
                var q = "public." + QIdent(phys);
                try
                {
                    if (await conn.ExecuteScalarAsync<string?>("SELECT to_regclass(@q)::text", new { q }) == null)
                    {
                        _log.LogWarning("Release apply: skip data {Table} (not present).", tbl);
                        r.DataSkipped++;
                        continue;
                    }

                    var json = await _fetchFile(d.File!, d.Hash!, ct);
                    if (string.IsNullOrEmpty(json))
                    {
                        _log.LogError("Release apply: could not fetch {File} for {Table}, or its contents did not match the manifest.", d.File, tbl);
                        r.DataFailed++;
                        continue;
                    }

                    var cols = (await conn.QueryAsync<PgCol>(@"SELECT a.attname AS Name, a.attidentity::text AS Identity,
                                 pg_get_serial_sequence(@q, a.attname) AS Seq
                          FROM pg_attribute a
                          WHERE a.attrelid = @q::regclass AND a.attnum > 0
                                AND NOT a.attisdropped AND a.attgenerated = ''
                          ORDER BY a.attnum", new { q })).ToList();
                    if (cols.Count == 0)
                    {
                        _log.LogWarning("Release apply: {Table} has no insertable columns; skipped.", tbl);
                        r.DataSkipped++;
                        continue;
                    }

                    // Generated columns are left out of the list because they cannot be inserted.
                    // json_populate_recordset gives NULL, not the column default, for any listed
                    // column the file lacks, which is why site columns are put back after the
                    // insert.
                    var colList = string.Join(", ", cols.Select(c => QIdent(c.Name ?? "")));
                    // A GENERATED ALWAYS identity refuses explicit values unless OVERRIDING SYSTEM
                    // VALUE is given, and the shipped keys have to be kept.
                    var overriding = cols.Any(c => c.Identity == "a") ? "OVERRIDING SYSTEM VALUE " : "";

                    // Scoped load: only the release's own rows (negative key)
                    // are replaced; the site's rows stay.
                    var where = "";
                    string? scopeId = null;
                    // Other modes, and scoped modes on a table without a single integer key, get
                    // an empty WHERE and replace every row.
                    if (d.SyncMode is 20 or 30)
                    {
                        scopeId = await conn.ExecuteScalarAsync<string?>(SinglePkSql, new { q });
                        if (!string.IsNullOrEmpty(scopeId))
                            where = " WHERE " + QIdent(scopeId) + " < 0";
                    }

                    // Site-local values of the replaced rows are saved before
                    // the delete and put back after the insert.
                    var keep = "";
                    var restore = "";
                    if (where.Length > 0)
                    {
                        var declared = SiteStateColumns.TryGetValue(phys, out var siteCols)
                            ? siteCols : Array.Empty<(string Column, string Default)>();
                        var present = declared
                            .Where(sc => cols.Any(c => string.Equals(c.Name, sc.Column, StringComparison.OrdinalIgnoreCase)))
                            .ToList();
                        var hasSyncChanged = cols.Any(c => string.Equals(c.Name, "syncchanged", StringComparison.OrdinalIgnoreCase));
                        var rules = await ColumnSyncRulesAsync(conn, phys, cols, present.Select(p => p.Column), ct);

                        // Nothing is saved unless there is something to put back.
                        if (present.Count > 0 || hasSyncChanged || rules.Count > 0)
                        {
                            var pk = QIdent(scopeId!);
                            var saved = present.Select(sc => sc.Column)
                                .Concat(rules.Select(x => x.Column))
                                .Concat(hasSyncChanged ? new[] { "syncchanged" } : Array.Empty<string>())
                                .Distinct(StringComparer.OrdinalIgnoreCase);
                            var savedList = string.Join(", ", saved.Select(QIdent));
                            // Example for a_collection keyed on id: SELECT "id" AS pk, "itemcount"
                            // FROM public."a_collection" WHERE "id" < 0. The DROP first clears any
                            // snapshot an earlier table left in this session.
                            keep = $"DROP TABLE IF EXISTS _cv_site_state; CREATE TEMP TABLE _cv_site_state AS SELECT {pk} AS pk, {savedList} FROM {q}{where};\n";

                            var steps = new List<string>();
                            foreach (var (col, def) in present)
                            {
                                // A row the release already had gets its saved value back, or the
                                // default where the saved value was NULL. Example: row -5 had
                                // itemcount 42 and the file ships 7; it ends at 42.
                                steps.Add($"UPDATE {q} t SET {QIdent(col)} = COALESCE(s.{QIdent(col)}, {def}) FROM _cv_site_state s WHERE t.{pk} = s.pk;");
                                // A release row new to this site keeps no shipped value and gets
                                // the default instead, so a row -9 new in the file starts at 0.
                                steps.Add($"UPDATE {q} t SET {QIdent(col)} = {def} WHERE t.{pk} < 0 AND NOT EXISTS (SELECT 1 FROM _cv_site_state s WHERE s.pk = t.{pk});");
                            }
                            foreach (var (col, rule) in rules)
                            {
                                var qc = QIdent(col);
                                // Rule 3 restores only where syncchanged lists the column, and
                                // without a syncchanged column the shipped value stands. Every
                                // other rule restores the saved value on every saved row.
                                if (rule == 3)
                                {
                                    // Kept only where the site edited the column itself.
                                    if (hasSyncChanged)
                                        steps.Add($"UPDATE {q} t SET {qc} = s.{qc} FROM _cv_site_state s WHERE t.{pk} = s.pk AND {SiteEditedSql(col)};");
                                }
                                else
                                {
                                    steps.Add($"UPDATE {q} t SET {qc} = s.{qc} FROM _cv_site_state s WHERE t.{pk} = s.pk;");
                                }
                            }
                            if (hasSyncChanged)
                            {
                                // syncchanged itself comes back, as '' for rows new to the site.
                                steps.Add($"UPDATE {q} t SET \"syncchanged\" = COALESCE(s.\"syncchanged\", '') FROM _cv_site_state s WHERE t.{pk} = s.pk;");
                                steps.Add($"UPDATE {q} t SET \"syncchanged\" = '' WHERE t.{pk} < 0 AND NOT EXISTS (SELECT 1 FROM _cv_site_state s WHERE s.pk = t.{pk});");
                            }
                            restore = "\n" + string.Join("\n", steps) + "\nDROP TABLE IF EXISTS _cv_site_state;";
                        }
                    }

                    // This applies only to scoped loads, where a conflicting release row is
                    // dropped and the site's row kept. Elsewhere a conflict fails the statement
                    // and with it this table's load.
                    var conflict = where.Length > 0 && SiteRowsWin.Contains(phys) ? " ON CONFLICT DO NOTHING" : "";
                    // Order matters: the snapshot is taken before the DELETE and restored after
                    // the INSERT, all in one command.
                    var sql = $@"{keep}DELETE FROM {q}{where};
INSERT INTO {q} ({colList}) {overriding}
SELECT {colList} FROM json_populate_recordset(NULL::{q}, @json::json){conflict};{restore}";
                    await conn.ExecuteAsync(sql, new { json }, commandTimeout: 600);

                    // A full reload moves each sequence past the loaded keys.
                    if (d.SyncMode == 10)
                    {
                        // Only sequence-owned columns move, to the column maximum or 1, so after
                        // MAX 500 the next value is 501.
                        foreach (var c in cols.Where(c => !string.IsNullOrEmpty(c.Seq)))
                        {
                            await conn.ExecuteAsync(
                                $"SELECT setval(@seq, GREATEST((SELECT COALESCE(MAX({QIdent(c.Name ?? "")}), 0) FROM {q}), 1))",
                                new { seq = c.Seq });
                        }
                    }

                    r.DataApplied++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // This counts as a data failure, and the next table still loads.
                    RecordFail(r, "data", tbl, ex, true);
                }
            }

            // Supersede runs after every table has loaded, still under the replica role.
            await SupersedeAsync(conn, data, r, ct);
        }
        finally
        {
            try { await conn.ExecuteAsync("SET session_replication_role = DEFAULT"); }
            catch { }
        }
    }

    /// <summary>
    /// The release's own refresh functions, invoked after the data load when
    /// present. Each is guarded by existence, so a build that predates one is
    /// unaffected.
    /// </summary>
    private static readonly string[] ReleaseSteps =
    {
        // Folds the release's observations into the site's own history.
        "cv_stock_after_release",
        // After the data load, because it reads the release's rows.
        "cv_stock_retire",
        "cv_comments_retire",
        "cv_trace_retire",
    };

    private async Task RunStockStepsAsync(NpgsqlConnection conn, Result r, CancellationToken ct)
    {
        string step = ReleaseSteps[0];   // overwritten before each EXECUTE
        // One try wraps the loop, so the first step that fails stops the rest and only that step
        // is recorded.
        try
        {
            foreach (var fn in ReleaseSteps)
            {
                step = fn;
                // to_regproc returns NULL for a missing function instead of raising.
                if (!await conn.ExecuteScalarAsync<bool>(
                        "SELECT to_regproc(@fn) IS NOT NULL", new { fn }))
                    continue;
                // The names are the constants above, called with no arguments.
                await conn.ExecuteAsync(new CommandDefinition(
                    "SELECT " + fn + "()", commandTimeout: 900, cancellationToken: ct));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Recorded by the step's name and the first line of the error.
            RecordFail(r, "data", step, ex, true);
        }
    }

    /// <summary>
    /// Promotes what a release shipped over the site's own rows, per table
    /// the manifest declares a supersede for.
    ///
    /// Runs after the data load because it reads back what was just inserted —
    /// finding the site rows the new ones replace, and the columns that point
    /// at those row identifiers. A problem here is recorded and left alone; it
    /// never un-loads what the release delivered. Without
    /// <c>SupersedeApply=true</c> the pairs are only reported.
    /// </summary>
    private async Task SupersedeAsync(NpgsqlConnection conn, List<ManifestData> data, Result r, CancellationToken ct)
    {
        foreach (var d in data)
        {
            ct.ThrowIfCancellationRequested();
            var key = d.Supersede?.Key?.Trim();
            // Only scoped modes with a declared key are considered.
            if (string.IsNullOrEmpty(key) || d.SyncMode is not (20 or 30)) continue;

            var tbl = (d.Table ?? "").Trim().ToLowerInvariant();
            if (tbl.Length == 0) continue;
            var q = "public." + QIdent(tbl);

            try
            {
                if (await conn.ExecuteScalarAsync<string?>(
                        "SELECT to_regclass(@q)::text", new { q }) == null) continue;

                var pk = await conn.ExecuteScalarAsync<string?>(SinglePkSql, new { q });
                if (string.IsNullOrEmpty(pk))
                {
                    _log.LogWarning("Release apply: supersede skipped for {Table} — no single-column integer PK.", tbl);
                    continue;
                }

                // Every declared key column is checked before it goes into SQL.
                var keyCols = key.Split(',')
                    .Select(x => x.Trim().ToLowerInvariant()).Where(x => x.Length > 0).ToList();
                var missing = new List<string>();
                foreach (var kc in keyCols)
                {
                    // ColumnExistsAsync compares names exactly, which is why key columns are
                    // lower-cased first; a column stored with capitals reads as missing.
                    if (!await ColumnExistsAsync(conn, q, kc)) missing.Add(kc);
                }
                if (keyCols.Count == 0 || missing.Count > 0)
                {
                    _log.LogWarning(
                        "Release apply: supersede skipped for {Table} — key column(s) not present: {Cols}.",
                        tbl, missing.Count > 0 ? string.Join(", ", missing) : "(none declared)");
                    continue;
                }
                var retire = d.Supersede?.Retire?.Trim();
                // The retire column is not lower-cased, so it must match the stored name exactly.
                // Without it, rows are paired without the retired filter and are never marked
                // retired.
                if (!string.IsNullOrEmpty(retire) && !await ColumnExistsAsync(conn, q, retire))
                {
                    _log.LogWarning(
                        "Release apply: supersede for {Table} — retire column '{Col}' not present; reporting only.",
                        tbl, retire);
                    retire = null;
                }

                // A site row (positive key) is superseded by a release row
                // (negative key) with the same effective key. Columns are
                // joined with a separator before comparison, so a value moving
                // between columns does not make two rows equal.
                var retireClause = string.IsNullOrEmpty(retire) ? "" : $" AND p.{QIdent(retire)} IS DISTINCT FROM false";

                // effective key = lower(trim(col)) joined across the declared
                // columns; a row whose key columns are all empty binds nothing.
                string kexpr(string alias)
                {
                    // Only the ends of the joined string are trimmed. (' AB', 'X ') gives 'ab',
                    // chr(1), 'x'. ('ab','c') and ('a','bc') stay apart as 'ab', chr(1), 'c' and
                    // 'a', chr(1), 'bc'.
                    var parts = keyCols.Select(c => $"coalesce({alias}.{QIdent(c)}::text, '')");
                    return "lower(btrim(" + string.Join(" || chr(1) || ", parts) + "))";
                }
                string knotnull(string alias)
                {
                    // No separator here, because the test is only whether any key column has a
                    // non-blank value.
                    var any = string.Join(" || ", keyCols.Select(c => $"coalesce({alias}.{QIdent(c)}::text, '')"));
                    return "nullif(btrim(" + any + "), '') IS NOT NULL";
                }
                // MIN over identical keys only lets the key come out of the GROUP BY.
                string minKey = "MIN(" + kexpr("p") + ")";

                // Each site row pairs with the lowest matching release id: if -3 and -7 share its
                // key, NewId is -7. A site row whose retire column is already false is not paired
                // again.
                var sql = $@"
SELECT p.{QIdent(pk)} AS OldId, MIN(n.{QIdent(pk)}) AS NewId, {minKey} AS Key
FROM {q} p
JOIN {q} n ON n.{QIdent(pk)} < 0 AND p.{QIdent(pk)} > 0
          AND {knotnull("n")}
          AND {kexpr("p")} = {kexpr("n")}
WHERE p.{QIdent(pk)} > 0 AND {knotnull("p")}{retireClause}
GROUP BY p.{QIdent(pk)}";
                var pairs = (await conn.QueryAsync<(int OldId, int NewId, string Key)>(sql)).ToList();
                if (pairs.Count == 0) continue;

                // Discovered on the live schema, not declared: the set of
                // reference columns grows with every one a site owner adds.
                var refs = await DiscoverRefColumnsAsync(conn, tbl, pk, d.Supersede?.Refs);
                _log.LogInformation(
                    "Release apply: supersede {Table} — {Pairs} site row(s) superseded on '{Key}'; " +
                    "{Refs} reference column(s): {Cols}.",
                    tbl, pairs.Count, key, refs.Count,
                    string.Join(", ", refs.Select(x => $"{x.Table}.{x.Column}")));

                // Recorded BEFORE the gate, so the line exists on every apply:
                // it is what makes the read-only mode informative.
                foreach (var p in pairs) r.Superseded.Add($"{tbl}: {p.OldId} -> {p.NewId} ({p.Key})");
                r.SupersededRows += pairs.Count;

                if (!_supersedeApply)
                {
                    _log.LogWarning(
                        "Release apply: supersede is REPORT-ONLY for {Table} ({Pairs} row(s) left duplicated). " +
                        "Set ReleaseAgent:SupersedeApply=true to retire them.", tbl, pairs.Count);
                    continue;
                }

                // OldId is unique per pair because the query groups by it, so the dictionary
                // cannot collide. Keys and Values enumerate in the same order, and the UPDATE
                // below relies on that.
                var map = pairs.ToDictionary(x => x.OldId, x => x.NewId);
                foreach (var (refTable, refCol) in refs)
                {
                    // The two unnest calls in one select list pair the arrays by position: old
                    // [12, 40] with new [-3, -7] moves 12 to -3 and 40 to -7. This runs under the
                    // replica role, so neither triggers nor foreign-key checks act on these
                    // updates.
                    var n = await conn.ExecuteAsync($@"UPDATE public.{QIdent(refTable)} t SET {QIdent(refCol)} = m.newid
                           FROM (SELECT unnest(@old::int[]) AS oldid, unnest(@new::int[]) AS newid) m
                           WHERE t.{QIdent(refCol)} = m.oldid",
                        new { old = map.Keys.ToArray(), @new = map.Values.ToArray() }, commandTimeout: 600);
                    if (n > 0)
                    {
                        r.RemappedRefs += n;
                        _log.LogInformation(
                            "Release apply: supersede {Table} — repointed {Rows} row(s) in {Ref}.",
                            tbl, n, refTable + "." + refCol);
                    }
                }

                if (!string.IsNullOrEmpty(retire))
                {
                    // Superseded site rows are flagged false, not deleted, and rows already false
                    // are left untouched and not counted.
                    var retiredRows = await conn.ExecuteAsync($@"UPDATE {q} SET {QIdent(retire)} = false
                           WHERE {QIdent(pk)} = ANY(@ids) AND {QIdent(retire)} IS DISTINCT FROM false",
                        new { ids = map.Keys.ToArray() }, commandTimeout: 600);
                    _log.LogInformation(
                        "Release apply: supersede {Table} — retired {Rows} superseded site row(s).", tbl, retiredRows);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Release apply: supersede pass failed for {Table}; data itself applied cleanly.", tbl);
                // This is recorded only in Superseded. It does not touch Failures or DataFailed,
                // so AnyFailure stays as the load left it. UPDATEs that already ran in this pass
                // are not undone.
                r.Superseded.Add(tbl + ": supersede FAILED — " + (ex.Message ?? "").Split('\n')[0].Trim());
            }
        }
    }

    /// <summary>
    /// Whether a single column exists on a table — used to vouch for a
    /// manifest-declared key or reference column before any UPDATE
    /// references it.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(NpgsqlConnection conn, string q, string col) =>
        await conn.ExecuteScalarAsync<bool>(@"SELECT EXISTS (SELECT 1 FROM pg_attribute
                             WHERE attrelid = @q::regclass AND attname = @col
                                   AND attnum > 0 AND NOT attisdropped)", new { q, col });

    /// <summary>
    /// Every integer column of a public table whose lower-cased name ends
    /// with <paramref name="pk"/>, other than the key itself on
    /// <paramref name="owner"/>, and none when another table's own key ends
    /// with it too. Discovery, not a manifest list, because the
    /// set of reference columns only ever grows.
    ///
    /// Extra columns the discovery misses can be declared with
    /// <paramref name="extra"/> as "table.column"; each is vouched for before
    /// it is used, so a wrong entry contributes nothing rather than failing
    /// the whole pass.
    /// </summary>
    private static async Task<List<(string Table, string Column)>> DiscoverRefColumnsAsync(
        NpgsqlConnection conn, string owner, string pk, List<string>? extra)
    {
        // This is a suffix match on the lower-cased name. For pk statusid it takes statusid in
        // other tables and parentstatusid anywhere, the owner table included. Only ordinary tables
        // (relkind r) are searched. A pk that another table's own key also ends with (id, as in
        // id or collectionid) names no one table, so it takes nothing.
        var found = (await conn.QueryAsync<(string Table, string Column)>(@"SELECT c.relname AS Table, a.attname AS Column
              FROM pg_class c
              JOIN pg_namespace ns ON ns.oid = c.relnamespace AND ns.nspname = 'public'
              JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum > 0 AND NOT a.attisdropped
              WHERE c.relkind = 'r'
                    AND format_type(a.atttypid, NULL) IN ('integer','bigint','smallint')
                    AND lower(a.attname) LIKE '%' || @pk
                    AND NOT (c.relname = @owner AND a.attname = @pk)
                    AND NOT EXISTS (SELECT 1 FROM pg_index i
                          JOIN pg_class kc ON kc.oid = i.indrelid AND kc.relnamespace = 'public'::regnamespace AND kc.relname <> @owner
                          JOIN pg_attribute ka ON ka.attrelid = i.indrelid AND ka.attnum = i.indkey[0]
                         WHERE i.indisprimary AND i.indnkeyatts = 1 AND lower(ka.attname) LIKE '%' || @pk)",
            new { pk, owner })).ToList();

        foreach (var e in extra ?? new())
        {
            // An entry must be exactly table.column; anything else is skipped.
            var parts = (e ?? "").Split('.');
            if (parts.Length != 2) continue;
            var t = parts[0].Trim().ToLowerInvariant();
            var c = parts[1].Trim().ToLowerInvariant();
            if (t.Length == 0 || c.Length == 0) continue;
            if (found.Any(x => x.Table == t && x.Column == c)) continue;
            // Vouched for before it is ever put in the list.
            if (await ColumnExistsAsync(conn, "public." + QIdent(t), c)) found.Add((t, c));
        }
        return found;
    }

    /// <summary>
    /// Embedded quotes are doubled, so my"t becomes "my""t". A quoted name is not case-folded, so
    /// callers lower-case first where the stored name is lower case.
    /// </summary>
    private static string QIdent(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// The identity clause a manifest column asks for, or <c>null</c> when it
    /// is not an identity.
    /// </summary>
    private static string? IdentityClause(ManifestColumn c) => c.IdentityKind switch
    {
        "a" => "GENERATED ALWAYS AS IDENTITY",
        "d" => "GENERATED BY DEFAULT AS IDENTITY",
        "" or null => c.Identity ? "GENERATED BY DEFAULT AS IDENTITY" : null,
        _ => null,
    };

    private void RecordFail(Result r, string type, string name, Exception ex, bool dataFail = false)
    {
        // Only the first line of the message is kept.
        var first = (ex.Message ?? "").Split('\n')[0].Trim();
        _log.LogError("Release apply: FAIL [{Type}] {Name}: {Err}", type, name, first);
        r.Failures.Add($"{type} {name}: {first}");
        if (dataFail) r.DataFailed++;
        else r.ObjFailed++;
    }

    /// <summary>
    /// SQL that is true when the saved row's syncchanged list names
    /// <paramref name="column"/>, i.e. the site edited that column itself.
    /// </summary>
    internal static string SiteEditedSql(string column) =>
        "lower('" + column.Replace("'", "''") + "') = ANY(string_to_array(regexp_replace(lower(coalesce(s.\"syncchanged\"::text, '')), '[\\[\\]\\s]', '', 'g'), ','))";

    /// <summary>
    /// The per-column sync exceptions the site declared for a table in
    /// a_tableedit, one rule per column (the highest), for columns the table
    /// has and that are not already kept as site state.
    /// </summary>
    private static async Task<List<(string Column, int Rule)>> ColumnSyncRulesAsync(NpgsqlConnection conn, string phys,
        List<PgCol> cols, IEnumerable<string> alreadySiteState, CancellationToken ct)
    {
        // syncchanged and site-state columns are restored by their own steps, so a rule on them is
        // ignored.
        var skip = new HashSet<string>(alreadySiteState, StringComparer.OrdinalIgnoreCase) { "syncchanged" };

        // Without a_tableedit there are no rules.
        if (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT to_regclass('public.a_tableedit')::text", cancellationToken: ct)) == null)
            return new();

        // Only exception values 1 to 5 are read, and any other value is ignored.
        var rows = await conn.QueryAsync<(string Col, int Ex)>(new CommandDefinition(
            @"SELECT lower(""column""::text) AS Col, syncexception AS Ex FROM a_tableedit
                  WHERE lower(""table""::text) = @phys AND syncexception IN (1, 2, 3, 4, 5)",
            new { phys }, cancellationToken: ct));

        // The highest rule per column wins, so 2 and 3 on one column give 3. Columns the table
        // lacks are dropped.
        return rows
            .Where(x => !skip.Contains(x.Col) && cols.Any(c => string.Equals(c.Name, x.Col, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(x => x.Col)
            .Select(g => (Column: g.Key, Rule: g.Max(x => x.Ex)))
            .ToList();
    }

    private sealed class LiveIndexRow
    {
        public string? Name { get; set; }
        public string? Def { get; set; }
        public bool Valid { get; set; }
    }

    private sealed class IndexKindRow
    {
        public string Name { get; set; } = "";
        public bool IsUnique { get; set; }
        public bool IsPrimary { get; set; }
        public bool BacksConstraint { get; set; }
    }

    private sealed class Cardinality
    {
        public long Rows { get; set; }
        public long Distinct { get; set; }
    }

    /// <summary>
    /// Ident defaults to "", the value attidentity has for a non-identity column.
    /// </summary>
    private sealed class ColState
    {
        public string Name { get; set; } = "";
        public bool NotNull { get; set; }
        public bool HasDefault { get; set; }
        public string Ident { get; set; } = "";
    }

    private sealed class PgCol
    {
        public string? Name { get; set; }
        public string? Identity { get; set; }
        public string? Seq { get; set; }
    }
}
