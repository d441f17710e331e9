/*
 * Reads and changes settings stored in PostgreSQL: the target OS release with its lifecycle list
 * and device counts, the dashboard list, copies of dashboards with an optional menu entry, and new
 * collection classes. Each method opens its own connection from the factory and disposes it on
 * return, so calls share nothing beyond the constant names and the reference pattern. Every
 * writing method works inside one transaction and commits only after all its checks pass, so a
 * thrown exception leaves nothing committed. The two creating methods take a transaction-scoped
 * advisory lock before their duplicate checks, so concurrent requests run those checks one at a
 * time.
 */
using System.Text.RegularExpressions;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

public sealed class SettingsRepository : ISettingsRepository
{
    /// <summary>
    /// Global property that holds the chosen os_id as text; an empty string means no release is
    /// chosen.
    /// </summary>
    const string TargetProperty = "RefreshOS:TargetOs";
    /// <summary>
    /// Older property name, which SetTargetOsAsync blanks whenever it saves a new target.
    /// </summary>
    const string LegacyTargetProperty = "RefreshOS:TargetBuild";

    // A dashboard reference is an identifier in URLs and SQL, kept to plain
    // letters, digits and underscores.
    static readonly Regex RefPattern = new("^[A-Za-z][A-Za-z0-9_]{1,59}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Creates a new, unopened connection for each call; every method opens it and disposes it
    /// itself.
    /// </summary>
    readonly PgConnectionFactory _pg;

    public SettingsRepository(PgConnectionFactory pg)
    {
        _pg = pg;
    }

    public async Task<TargetOsSettingsDto> GetTargetOsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The CTE keeps rows whose buildnumber is 1 to 9 digits, or empty or null; any other
        // buildnumber text drops the row. Nine digits stay below the int maximum, so the ::int
        // cast cannot overflow. Future is true when there is no build or the release date is
        // unknown or still ahead. The sort puts future rows first and, within each group, rows
        // with no build before numbered builds from highest to lowest.
        var choices = (await conn.QueryAsync<TargetOsChoiceDto>(
            """
            WITH c AS (
                SELECT o.*, coalesce(o.buildnumber ~ '^[0-9]{1,9}$', false) AS has_build
                FROM   os o
                WHERE  coalesce(o.buildnumber ~ '^[0-9]{1,9}$', false) OR coalesce(o.buildnumber, '') = ''
            )
            SELECT c.os_id                                                    AS "Id",
                   CASE WHEN c.has_build THEN c.buildnumber::text::int END    AS "Build",
                   coalesce(c.os::text, '')                                   AS "Os",
                   coalesce(c."version"::text, '')                            AS "Version",
                   c.insupport                                                AS "InSupport",
                   c.releasedate                                              AS "ReleaseDate",
                   c.endofsupportdate                                         AS "EndOfSupport",
                   NOT (c.has_build AND coalesce(c.releasedate <= current_date, false)) AS "Future",
                   coalesce(c.newdevicesonly, false)                          AS "NewDevicesOnly"
            FROM   c
            ORDER  BY "Future" DESC, "Build" DESC NULLS FIRST, c.releasedate DESC NULLS FIRST, c.os_id DESC
            """)).AsList();

        // The target function is materialised once and read three times. A missing class gives 0
        // instead of null, and each count(*) gives 0 when no items match. NotSorted is null when
        // the target function returns no row; otherwise it is in-use devices minus devices in the
        // refresh view, for example 120 - 95 = 25.
        var dto = await conn.QuerySingleAsync<TargetOsSettingsDto>(
            """
            WITH t AS MATERIALIZED (SELECT * FROM cv_refresh_os_target())
            SELECT (SELECT target_os_id FROM t)                                                     AS "TargetOsId",
                   coalesce((SELECT chosen FROM t), false)                                          AS "Chosen",
                   cv_refresh_os_default_target()                                                   AS "DefaultOsId",
                   coalesce((SELECT collectionclassid FROM a_collectionclass
                              WHERE classref = 'REFRESH_OS' LIMIT 1), 0)                            AS "ClassId",
                   coalesce((SELECT collectionclassid FROM a_collectionclass
                              WHERE classref = 'REFRESH_OS_READINESS' LIMIT 1), 0)                  AS "ReadinessClassId",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_New')      AS "NewOs",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Old')      AS "OldOs",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Hardware') AS "NeedsHardware",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_Apps')     AS "AppsNotReady",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'REFRESH_OS_OOS')      AS "OutOfScope",
                   coalesce((SELECT collectionclassid FROM a_collectionclass
                              WHERE classref = 'MODELS' LIMIT 1), 0)                                AS "ModelsClassId",
                   coalesce((SELECT collectionclassid FROM a_collectionclass
                              WHERE classref = 'DEVICE_MODEL_STATUS' LIMIT 1), 0)                   AS "ModelStatusClassId",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'MODELS_OBSOLETE')     AS "ObsoleteModels",
                   (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'DEVICE_MODEL_STATUS_Obsolete') AS "ObsoleteDevices",
                   CASE WHEN NOT EXISTS (SELECT 1 FROM t) THEN NULL
                        ELSE (SELECT count(*)::int FROM v_collectionitem WHERE cref = 'DEVICESTATUS_INUSE')
                           - (SELECT count(*)::int FROM v_refresh_os_device) END                    AS "NotSorted"
            """);
        // The choices come from a separate query and are attached after mapping, so the DTO holds
        // both result sets.
        dto.Choices = choices;
        return dto;
    }

    public async Task SetTargetOsAsync(int? osId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Both property writes share this transaction, so the new target and the blanked legacy
        // value are saved together or not at all.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Only a release on the OS lifecycle list may be chosen.
        if (osId is int id)
        {
            // Uses the same buildnumber filter as the choice list in GetTargetOsAsync, so any
            // listed choice passes and nothing else does. A null osId skips this check and clears
            // the target.
            var listed = await conn.ExecuteScalarAsync<bool>(
                """
                SELECT EXISTS (SELECT 1 FROM os WHERE os_id = @id
                         AND (coalesce(buildnumber ~ '^[0-9]{1,9}$', false) OR coalesce(buildnumber, '') = ''))
                """, new { id }, tx);
            if (!listed)
                throw new ArgumentException("That release is not in the OS lifecycle list.");
        }

        // Stores the id as text, for example 42 becomes "42"; a null osId stores "".
        await conn.ExecuteAsync(
            "SELECT setglobalproperty(@name, @value, 'String', 'Settings')",
            new { name = TargetProperty, value = osId?.ToString() ?? "" }, tx);

        // The legacy build-only property is retired: blank it if it still holds a value.
        await conn.ExecuteAsync(
            """
            SELECT setglobalproperty(@name, '', 'String', 'Settings')
            WHERE  coalesce(getglobalproperty(@name), '') <> ''
            """, new { name = LegacyTargetProperty }, tx);

        await tx.CommitAsync(ct);
    }

    // All dashboards, ordered by title (or reference where there is no title).
    // Only the columns the settings page shows.
    public async Task<List<SettingsDashboardDto>> GetDashboardsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // nullif turns an empty title into null so the reference is used instead; a dashboard with
        // no title and reference "Sales" sorts as "sales". The id breaks ties between equal keys.
        return (await conn.QueryAsync<SettingsDashboardDto>(
            """
            SELECT brivelin_dashboardid               AS "Id",
                   coalesce(title::text, '')        AS "Title",
                   coalesce(reference::text, '')    AS "Reference",
                   coalesce("type"::text, '')       AS "Type"
            FROM   brivelin_dashboard
            ORDER  BY lower(coalesce(nullif(title::text, ''), reference::text, '')), brivelin_dashboardid
            """)).AsList();
    }

    // The stored definition of the dashboard being copied — its type,
    // description, json and request data — is used unchanged, so the copy
    // points at the same classes.
    private sealed class DashboardSource
    {
        /// <summary>
        /// These columns are read as text and passed straight to the add function; Json may be null
        /// or empty.
        /// </summary>
        public string Type { get; set; } = null!;
        public string? Description { get; set; }
        public string? Json { get; set; }
        public string RequestData { get; set; } = null!;
        public string Role { get; set; } = null!;
    }

    // The chosen menu folder: a live entry with no url of its own.
    private sealed class MenuParent
    {
        /// <summary>
        /// Defaults to an empty Url, so only a non-empty url from the query marks the entry as a
        /// page.
        /// </summary>
        public string Url { get; set; } = "";
        public bool Active { get; set; }
    }

    public async Task<DashboardDuplicateResultDto?> DuplicateDashboardAsync(
        int sourceId, DashboardDuplicateRequest req, CancellationToken ct = default)
    {
        // Title must be 1 to 100 characters after trimming. The pattern allows a letter followed
        // by 1 to 59 more, so references of 2 to 60 characters pass. "Editor" in any case is
        // refused.
        var title = (req.Title ?? "").Trim();
        var reference = (req.Reference ?? "").Trim();
        if (title.Length is 0 or > 100)
            throw new ArgumentException("Give the copy a title of up to 100 characters.");
        if (!RefPattern.IsMatch(reference))
            throw new ArgumentException("The reference must start with a letter and use only letters, numbers and underscores (2 to 60 characters).");
        if (reference.Equals("editor", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("\"editor\" cannot be used as a reference.");

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // All checks below run inside the transaction, so returning null or throwing leaves no
        // dashboard or menu row behind.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Serialise creation across API instances — each could otherwise pass
        // the same reference check below and then fail on the unique index.
        await conn.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtext('cv.settings.dashboard-duplicate'))", transaction: tx);

        // A missing source returns null before any write; no other failure in this method returns
        // null.
        var src = await conn.QueryFirstOrDefaultAsync<DashboardSource>(
            """
            SELECT "type"::text AS "Type", description::text AS "Description", json::text AS "Json",
                   requestdata::text AS "RequestData", "role"::text AS "Role"
            FROM   brivelin_dashboard WHERE brivelin_dashboardid = @sourceId
            """, new { sourceId }, tx);
        if (src == null) return null;

        // The reference is compared as citext, so "sales_q1" clashes with an existing "Sales_Q1".
        if (await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM brivelin_dashboard WHERE reference = @reference::citext)",
            new { reference }, tx))
            throw new ArgumentException($"A dashboard with the reference {reference} already exists.");

        // The menu parent must exist, be active and have an empty url, which marks it as a folder.
        if (req.MenuParentId is int parentId)
        {
            var parent = await conn.QueryFirstOrDefaultAsync<MenuParent>(
                "SELECT coalesce(url::text, '') AS \"Url\", coalesce(active, false) AS \"Active\" FROM a_menu WHERE menuid = @parentId",
                new { parentId }, tx);
            if (parent is null || !parent.Active)
                throw new ArgumentException("The chosen menu folder does not exist or is switched off.");
            if (parent.Url != "")
                throw new ArgumentException("The chosen menu entry is a page, not a folder.");
        }

        // The copy takes the source's type, description, request data and role, with the new title
        // and reference. An empty source json becomes an empty Groups, Items and Widgets
        // structure. The function's scalar result is taken as the new dashboard id.
        var newId = await conn.ExecuteScalarAsync<int>(
            "SELECT jobsondashboardaddeditdo(0, @type, @des, @json, @title, @rdt, @reference, @role)",
            new
            {
                type = src.Type,
                des = src.Description,
                json = string.IsNullOrEmpty(src.Json) ? "{\"Groups\":[],\"Items\":[],\"Widgets\":[]}" : src.Json,
                title,
                rdt = src.RequestData,
                reference,
                role = src.Role
            }, tx);

        int? menuId = null;
        if (req.MenuParentId is int folder)
        {
            // The entry goes after its siblings: orders 10 and 20 give 30, and an empty folder
            // gives 10. The url is /dashboard/ followed by the reference, for example
            // /dashboard/Sales_Q1.
            menuId = await conn.ExecuteScalarAsync<int>(
                """
                INSERT INTO a_menu (parentid, name, url, "order", active)
                VALUES (@folderId, @title, '/dashboard/' || @reference,
                        coalesce((SELECT max("order") FROM a_menu WHERE parentid = @folderId), 0) + 10, true)
                RETURNING menuid
                """, new { folderId = folder, title, reference }, tx);
        }

        await tx.CommitAsync(ct);
        // MenuId stays null when no folder was given.
        return new DashboardDuplicateResultDto { Id = newId, Reference = reference, MenuId = menuId };
    }

    public async Task<ClassCreateResultDto> CreateClassAsync(ClassCreateRequest req, CancellationToken ct = default)
    {
        // A description that is null or only whitespace is stored as null; name and type are
        // trimmed.
        var name = (req.Name ?? "").Trim();
        var type = (req.Type ?? "").Trim();
        var description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim();

        if (name.Length is 0 or > 100)
            throw new ArgumentException("Give the class a name of up to 100 characters.");
        // Names that start with an underscore are refused, which matches the underscore filter in
        // the type check below.
        if (name.StartsWith('_'))
            throw new ArgumentException("A class name cannot start with an underscore: the class lists hide those.");

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Class names must be unique, and the check is made here. The advisory
        // lock serialises the check-then-insert across API instances and is
        // released when the transaction ends.
        await conn.ExecuteAsync("SELECT pg_advisory_xact_lock(hashtext('cv.settings.class-create'))", transaction: tx);

        // The type is checked against the real list rather than passed through.
        var listedType = await conn.ExecuteScalarAsync<string?>(
            """
            SELECT defaultcollectiontype::text FROM a_collectionclass
            WHERE  defaultcollectiontype = @type::citext AND left(coalesce(name, ''), 1) <> '_'
            LIMIT  1
            """, new { type }, tx);
        if (listedType is null)
            throw new ArgumentException($"\"{type}\" is not a collection type.");

        // Names are compared as citext, so differences in case alone still count as duplicates.
        if (await conn.ExecuteScalarAsync<bool>(
            "SELECT EXISTS (SELECT 1 FROM a_collectionclass WHERE name = @name::citext)",
            new { name }, tx))
            throw new ArgumentException($"A class called {name} already exists.");

        // The tuple is filled from the ClassId and ClassRef columns. The reference is read back
        // from the inserted row instead of being set here.
        var created = await conn.QuerySingleAsync<(int ClassId, string ClassRef)>(
            """
            INSERT INTO a_collectionclass (name, defaultcollectiontype, description)
            VALUES (@name, @listedType, @description)
            RETURNING collectionclassid AS ClassId, classref::text AS ClassRef
            """, new { name, listedType, description }, tx);

        // Without the reference-assignment script the insert still succeeds
        // but the class is left without a reference — so catch it here.
        if (string.IsNullOrEmpty(created.ClassRef))
            throw new InvalidOperationException(
                "The class was not given a reference: cv-auto-refs-2026-11-30.sql is not applied to this database.");

        await tx.CommitAsync(ct);
        return new ClassCreateResultDto { ClassId = created.ClassId, ClassRef = created.ClassRef };
    }
}
