/*
 * Reads and writes the gate configuration that controls which pages, menu entries and actions each
 * role may see in a given mode. GetConfigsAsync gives the runtime view for one mode and role, and
 * GetMatrixAsync builds the admin editor's grid of sections, rows and per-role cells.
 * SaveMatrixAsync writes that grid back in one transaction and bumps a shared version counter,
 * which GetVersionAsync reads. Every public method opens its own short-lived connection from the
 * factory.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Reads and saves gate configuration in Postgres.
///
/// A connection is created per call via <see cref="PgConnectionFactory"/>.
/// </summary>
public sealed class GateRepository : IGateRepository
{
    /// <summary>
    /// Connection factory; each method creates, opens and disposes its own connection from it.
    /// </summary>
    private readonly PgConnectionFactory _pg;
    public GateRepository(PgConnectionFactory pg) { _pg = pg; }

    public async Task<IReadOnlyList<GateConfigRow>> GetConfigsAsync(string mode, string roleSlug, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // to_regclass yields NULL for a table that does not exist, so a database without the gate
        // schema gives an empty result instead of a query error.
        var hasGate = await conn.ExecuteScalarAsync<bool?>("SELECT to_regclass('public.cv_gatable') IS NOT NULL");
        if (hasGate != true) return Array.Empty<GateConfigRow>();

        // Each gatable row appears once, joined to its requirement row if there is one; without a
        // requirement row Requires is '' and Strict is false. VisibleToRole is true only when an
        // access row matches this gate, mode and role slug and is marked visible.
        var rows = await conn.QueryAsync<GateConfigRow>(@"
            SELECT g.gate_key AS GateKey,
                   g.parent_key AS ParentKey,
                   coalesce(r.requires, '') AS Requires,
                   coalesce(r.strict, false) AS Strict,
                   g.on_deny AS OnDeny,
                   coalesce(g.teaser_text, '') AS Teaser,
                   EXISTS(
                       SELECT 1 FROM cv_gate_access a
                       WHERE a.gate_key = g.gate_key
                         AND a.mode = @mode AND a.role_slug = @slug
                         AND a.visible
                   ) AS VisibleToRole
            FROM cv_gatable g
            LEFT JOIN cv_gate_requirement r ON r.gate_key = g.gate_key",
            new { mode, slug = roleSlug });
        return rows.AsList();
    }

    /// <summary>
    /// Reads the counter that SaveMatrixAsync increments, returning 0 when the version table is
    /// missing, empty or holds NULL.
    /// </summary>
    public async Task<long> GetVersionAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var has = await conn.ExecuteScalarAsync<bool?>("SELECT to_regclass('public.cv_gate_version') IS NOT NULL");
        if (has != true) return 0;
        // With several rows, the one with the lowest singleton value wins.
        var v = await conn.ExecuteScalarAsync<long?>("SELECT version FROM cv_gate_version ORDER BY singleton LIMIT 1");
        return v ?? 0;
    }

    /// <summary>
    /// With no cv_gatable table, the DTO comes back holding only the mode, with no sections or
    /// roles.
    /// </summary>
    public async Task<GateAdminMatrixDto> GetMatrixAsync(string mode, CancellationToken ct = default)
    {
        var dto = new GateAdminMatrixDto { Mode = mode };
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var hasGate = await conn.ExecuteScalarAsync<bool?>("SELECT to_regclass('public.cv_gatable') IS NOT NULL");
        if (hasGate != true) return dto;

        // Sort example: a menu root with menu_order 3 and key menu.a gets path "000003:menu.a",
        // and its child with order 12 gets "000003:menu.a/000012:menu.a.b". A non-menu page x
        // sorts as "x/0x" and its action x.save (parent x) as "x/1x.save", so a page precedes its
        // own actions. Depth is the tree depth for menu keys, 1 for actions and 0 otherwise.
        var rows = (await conn.QueryAsync<MatrixRow>(@"
            WITH RECURSIVE reachable AS (
                SELECT menuid FROM a_menu WHERE coalesce(parentid,0) = 0 AND coalesce(active,false) = true
                UNION
                SELECT c.menuid FROM a_menu c JOIN reachable rr ON c.parentid = rr.menuid
                WHERE coalesce(c.active,false) = true
            ),
            mtree AS (
                -- gate_key is appended to each path segment so siblings that share a
                -- menu_order still get a distinct, stable path and their children stay
                -- grouped directly under them (not after a same-order sibling).
                -- root_label = the top (parent_key IS NULL) ancestor's label, carried down
                -- the tree — the editor's SECTION grouping is DERIVED from the live parent
                -- chain here, not the stored cv_gatable.section. That column drifts when a
                -- folder is moved (the a_menu trigger recomputes the moved row's section but
                -- not its descendants'), so deriving it on read keeps the editor's tree
                -- correct no matter what the trigger left behind.
                SELECT gate_key, 0 AS depth, label AS root_label,
                       lpad(coalesce(menu_order,0)::text, 6, '0') || ':' || gate_key AS path
                FROM cv_gatable
                WHERE gate_key LIKE 'menu.%' AND parent_key IS NULL
                UNION ALL
                SELECT c.gate_key, p.depth + 1, p.root_label,
                       p.path || '/' || lpad(coalesce(c.menu_order,0)::text, 6, '0') || ':' || c.gate_key
                FROM cv_gatable c
                JOIN mtree p ON c.parent_key = p.gate_key
                WHERE c.gate_key LIKE 'menu.%'
            )
            SELECT g.gate_key AS GateKey, g.kind AS Kind, g.parent_key AS ParentKey,
                   CASE WHEN g.gate_key LIKE 'menu.%' THEN coalesce(mt.root_label, g.section, '')
                        ELSE coalesce(g.section,'') END AS Section,
                   g.label AS Label, g.mutating AS Mutating,
                   g.on_deny AS OnDeny, coalesce(r.requires,'') AS Requires,
                   coalesce(r.strict,false) AS Strict,
                   coalesce(g.teaser_text,'') AS TeaserText,
                   CASE WHEN g.gate_key LIKE 'menu.%' THEN coalesce(mt.depth, 0)
                        WHEN g.kind = 'action' THEN 1 ELSE 0 END AS Depth
            FROM cv_gatable g
            LEFT JOIN cv_gate_requirement r ON r.gate_key = g.gate_key
            LEFT JOIN mtree mt ON mt.gate_key = g.gate_key
            -- Keep menu keys in sync with a_menu: show only nodes still REACHABLE from an
            -- active root (matches the sidebar; hides orphans left by a re-parent/delete).
            WHERE g.gate_key NOT LIKE 'menu.%'
               OR g.menu_id IN (SELECT menuid FROM reachable)
            ORDER BY CASE WHEN g.gate_key LIKE 'menu.%' THEN coalesce(mt.root_label, g.section, '')
                          ELSE coalesce(g.section,'') END,
                     CASE WHEN g.gate_key LIKE 'menu.%' THEN mt.path
                          ELSE coalesce(g.parent_key, g.gate_key) || '/' ||
                               (CASE WHEN g.kind = 'page' THEN '0' ELSE '1' END) || g.gate_key
                     END,
                     g.gate_key")).ToList();

        // Only visible grants for this mode are loaded; they supply both the role columns and the
        // per-row cell values.
        var vis = (await conn.QueryAsync<(string GateKey, string RoleSlug)>(
            "SELECT gate_key AS GateKey, role_slug AS RoleSlug FROM cv_gate_access WHERE mode = @mode AND visible",
            new { mode })).ToList();
        // Role columns are the distinct slugs, compared case-insensitively, in order of first
        // appearance; a role with no visible grant in this mode gets no column at all.
        dto.Roles = vis.Select(a => a.RoleSlug).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Maps each gate key to the set of roles that may see it, both lookups ignoring case.
        var visByKey = vis.GroupBy(a => a.GateKey, StringComparer.OrdinalIgnoreCase)
                          .ToDictionary(g => g.Key, g => g.Select(x => x.RoleSlug).ToHashSet(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

        // Opens a second connection through GetVersionAsync, so the version is read outside this
        // connection's queries.
        dto.Version = await GetVersionAsync(ct);

        // Sections are created in the order rows arrive, so dto.Sections follows the SQL sort;
        // titles differing only in case share one section.
        var sections = new Dictionary<string, GateAdminSectionDto>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in rows)
        {
            if (!sections.TryGetValue(r.Section, out var s))
            {
                s = new GateAdminSectionDto { Title = r.Section };
                sections[r.Section] = s;
                dto.Sections.Add(s);
            }
            // A gate with no grants leaves roleSet null, which makes every cell on that row false.
            visByKey.TryGetValue(r.GateKey, out var roleSet);
            var row = new GateAdminRowDto
            {
                GateKey = r.GateKey, Kind = r.Kind, ParentKey = r.ParentKey, Label = r.Label, Mutating = r.Mutating,
                Requires = r.Requires, Strict = r.Strict, OnDeny = r.OnDeny, Depth = r.Depth, TeaserText = r.TeaserText,
            };
            // Every role the mode grants gets a cell; a role without a grant on this row is false.
            foreach (var role in dto.Roles) row.Access[role] = roleSet?.Contains(role) ?? false;
            s.Rows.Add(row);
        }
        return dto;
    }

    public async Task<long> SaveMatrixAsync(GateAdminSaveRequest req, CancellationToken ct = default)
    {
        // Throws ArgumentException when the request is null or the mode is blank, before any
        // connection is opened.
        if (req is null || string.IsNullOrWhiteSpace(req.Mode)) throw new ArgumentException("Mode is required.");
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The delete, inserts, updates and version bump commit together or not at all.
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The Visible list is a full replacement for the mode: any cell not sent back is
            // hidden after the save.
            await conn.ExecuteAsync("DELETE FROM cv_gate_access WHERE mode = @mode", new { mode = req.Mode }, transaction: tx);
            // Dapper runs the insert once per item; ON CONFLICT keeps a key sent twice from
            // failing the transaction.
            if (req.Visible.Count > 0)
                await conn.ExecuteAsync(@"INSERT INTO cv_gate_access (gate_key, mode, role_slug, visible)
                      VALUES (@GateKey, @Mode, @RoleSlug, true)
                      ON CONFLICT (gate_key, mode, role_slug) DO UPDATE SET visible = true",
                    req.Visible.Select(c => new { c.GateKey, Mode = req.Mode, c.RoleSlug }), transaction: tx);
            // Requirements are upserted only; gates missing from this list keep their stored
            // requirement.
            if (req.Requires.Count > 0)
                await conn.ExecuteAsync(@"INSERT INTO cv_gate_requirement (gate_key, requires, strict)
                      VALUES (@GateKey, @Requires, @Strict)
                      ON CONFLICT (gate_key) DO UPDATE SET requires = excluded.requires, strict = excluded.strict",
                    req.Requires, transaction: tx);
            // Plain updates: a gate key with no cv_gatable row matches nothing and is passed over
            // without error.
            if (req.OnDeny.Count > 0)
                await conn.ExecuteAsync("UPDATE cv_gatable SET on_deny = @OnDeny WHERE gate_key = @GateKey", req.OnDeny, transaction: tx);
            if (req.Teaser.Count > 0)
                await conn.ExecuteAsync("UPDATE cv_gatable SET teaser_text = @TeaserText WHERE gate_key = @GateKey", req.Teaser, transaction: tx);

            // The UPDATE has no WHERE clause, so every row of cv_gate_version is incremented; the
            // returned value is what later GetVersionAsync calls report.
            var version = await conn.ExecuteScalarAsync<long>(
                "UPDATE cv_gate_version SET version = version + 1, updated_utc = now() RETURNING version", transaction: tx);
            await tx.CommitAsync(ct);
            return version;
        }
        catch
        {
            // A failed rollback is swallowed so that the rethrow carries the original exception.
            try { await tx.RollbackAsync(ct); } catch { /* ignore */ }
            throw;
        }
    }

    /// <summary>
    /// Mapping target for the column aliases of the GetMatrixAsync query; each instance is copied
    /// field by field into a GateAdminRowDto.
    /// </summary>
    private sealed class MatrixRow
    {
        public string GateKey { get; set; } = "";
        public string Kind { get; set; } = "page";
        public string? ParentKey { get; set; }
        public string Section { get; set; } = "";
        public string Label { get; set; } = "";
        public bool Mutating { get; set; }
        public string OnDeny { get; set; } = "hidden";
        public string Requires { get; set; } = "";
        public bool Strict { get; set; }
        public string TeaserText { get; set; } = "";
        public int Depth { get; set; }
    }
}
