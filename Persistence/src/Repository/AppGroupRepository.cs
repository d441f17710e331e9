/*
 * Reads and changes app groups in PostgreSQL: their licences, their matching rules (criteria), the
 * application that hosts each group, and which catalogue applications belong to each group. Each
 * public method opens its own connection from the injected factory and disposes it on return, so
 * no connection or transaction outlives a call. Rule checks go through ValidateCriterionAsync for
 * adding, previewing and creating from an application. The from-application preview,
 * CommitMappingAsync and CreateFromApplicationAsync all draw their matches from MatchSourceSql.
 * Creation from an application runs its checks, inserts and joins in one transaction, which
 * commits only if the chosen application ends up in the new group.
 */
using System.Data;
using System.Text;
using Application.AppGroups;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Holds only the connection factory; every method works on a connection of its own, and no results
/// are cached between calls.
/// </summary>
public sealed class AppGroupRepository : IAppGroupRepository
{
    /// <summary>
    /// Used once per call: the method creates a connection, opens it, and disposes it through await
    /// using.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    /// <summary>
    /// Passed as the group id while previewing a from-application rule, when the group does not
    /// exist yet. ValidateCriterionAsync then runs its duplicate and longer-term lookups under this
    /// id instead of under any real group's id.
    /// </summary>
    private const int NoGroupYet = int.MinValue;

    /// <summary>
    /// Returned by the from-application preview and by creation when the typed term would not pull
    /// in the chosen application itself.
    /// </summary>
    private const string NotMatched = "The rule does not match this application, so it would not join the group. Use part of its name.";

    public AppGroupRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Runs two queries on one connection: first the group's licence type and tracking, then its
    /// licence rows. An unknown group id gives a fresh DTO from the fallback, and the licence query
    /// still runs, so Licences is always assigned, as an empty list when nothing matches.
    /// </summary>
    public async Task<AppGroupLicencesDto> GetLicencesAsync(int appGroupId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The ::text casts and coalesce hand Dapper plain strings, so a null type or tracking
        // arrives as an empty string.
        var dto = await conn.QueryFirstOrDefaultAsync<AppGroupLicencesDto>(new CommandDefinition(
            """
            SELECT coalesce(g.licencetype::text, '')     AS LicenceType,
                   coalesce(g.licencetracking::text, '') AS LicenceTracking
            FROM   appgroup g
            WHERE  g.appgroupid = @Id
            """,
            new { Id = appGroupId },
            cancellationToken: ct)) ?? new AppGroupLicencesDto();

        // Null counts become 0 and a null valid flag becomes true; Cost is the only column read
        // without a coalesce. Rows come ordered by name, then by id, which keeps licences with
        // equal names in a stable order.
        dto.Licences = (await conn.QueryAsync<AppGroupLicenceRowDto>(new CommandDefinition(
            """
            SELECT l.licenceid                       AS LicenceId,
                   coalesce(l.name::text, '')        AS Name,
                   coalesce(l.licences, 0)::int      AS Licences,
                   coalesce(l.valid, true)           AS Valid,
                   l.cost                            AS Cost,
                   coalesce(l.description::text, '') AS Description
            FROM   licence l
            WHERE  l.appgroupid = @Id
            ORDER  BY l.name, l.licenceid
            """,
            new { Id = appGroupId },
            cancellationToken: ct))).AsList();

        return dto;
    }

    /// <summary>
    /// Ids of zero or below return before any connection is opened. A positive id that matches no
    /// licence deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteLicenceAsync(int licenceId, CancellationToken ct = default)
    {
        if (licenceId <= 0) return;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        await using var cmd = new NpgsqlCommand("DELETE FROM licence WHERE licenceid = @id", conn);
        cmd.Parameters.AddWithValue("@id", licenceId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Builds the auto-map screen's model in this order: group info, assigned package,
    /// non-nominated criteria and their logic groups, the list of match types, and a fixed
    /// nomination. The package and nomination steps read values the first query sets, so that query
    /// has to run first. For an unknown group id the first query finds no row, and the criteria and
    /// types are still loaded.
    /// </summary>
    public async Task<AppGroupAutoMapDto> GetAutoMapAsync(int appGroupId, CancellationToken ct = default)
    {
        var dto = new AppGroupAutoMapDto();
        // Set before any query, so the id is returned even when the group row is missing.
        dto.Info.AppGroupId = appGroupId;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // 1. AppGroup info
        await using (var cmd = new NpgsqlCommand(@"
            SELECT coalesce(g.appgroupname, '')                                    AS AppGroupName,
                   coalesce(gt.appgrouptypename, '')                               AS AppGroupTypeName,
                   coalesce(g.currentapplicationfixed, false)                      AS CurrentApplicationFixed,
                   coalesce(g.currentapplication, '')                              AS CurrentApplication,
                   coalesce(gt.style, '')                                          AS Style,
                   coalesce(gt.appgrouptypedesc, 'Not specified. Defaults to Orphan') AS AppGroupDesc
            FROM   appgroup g
            LEFT JOIN a_appgrouptype gt ON gt.appgrouptype = g.appgrouptype
            WHERE  g.appgroupid = @id", conn))
        {
            cmd.Parameters.AddWithValue("@id", appGroupId);
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            // Only the first row is read. Without a row the info fields keep their DTO defaults.
            if (await rdr.ReadAsync(ct))
            {
                dto.Info.AppGroupName            = rdr["AppGroupName"]?.ToString() ?? "";
                dto.Info.AppGroupType            = rdr["AppGroupTypeName"]?.ToString() ?? "";
                dto.Info.AppGroupDesc            = rdr["AppGroupDesc"]?.ToString() ?? "";
                dto.Info.Style                   = rdr["Style"]?.ToString() ?? "";
                dto.Info.CurrentApplication      = rdr["CurrentApplication"]?.ToString() ?? "";
                // The DBNull test guards the conversion. Because the query coalesces the column, a
                // group without a setting reads as false, not null.
                dto.Info.CurrentApplicationFixed = rdr["CurrentApplicationFixed"] != DBNull.Value
                                                 && Convert.ToBoolean(rdr["CurrentApplicationFixed"]);
            }
        }

        // Assigned package
        if (!string.IsNullOrEmpty(dto.Info.CurrentApplication))
        {
            // Looks up the host application's package. LIMIT 1 keeps the result to one value.
            await using var cmd = new NpgsqlCommand(
                "SELECT coalesce(packageid,'') FROM application WHERE applicationid = @app LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@app", dto.Info.CurrentApplication);
            var pkg = await cmd.ExecuteScalarAsync(ct);
            // A missing row (null) and a null value (DBNull) both become an empty string, which is
            // then shown as none. Example: a host whose packageid is null comes back as '' through
            // the coalesce and is reported as none.
            var val = pkg != null && pkg != DBNull.Value ? pkg.ToString() ?? "" : "";
            dto.Info.AssignedPackage = string.IsNullOrEmpty(val) ? "none" : val;
        }
        else
            dto.Info.AssignedPackage = "none";

        // 2. Criteria rows
        await using (var cmd = new NpgsqlCommand(@"
            SELECT c.appcriteriaid, c.appgroupid, c.appcriteriatype,
                   coalesce(l.label, c.appcriteriatype) AS Label,
                   c.appcriteriaterm, c.appcriteriascope,
                   coalesce(c.altlogicgroup, 0) AS AltLogicGroup
            FROM   a_appcriteria c
            LEFT JOIN a_lookup l
                   ON l.lookup   = c.appcriteriatype
                  AND l.""table""  = 'A_Appcriteria'
                  AND l.""column"" = 'AppCriteriaType'
            WHERE  coalesce(c.nominate,'') = ''
              AND  c.appgroupid = @id
            ORDER BY AltLogicGroup, c.appcriteriaid", conn))
        {
            // Only rules with an empty nominate value are listed. Rows arrive sorted by logic
            // group and then by id, so each branch's rules sit together. The label falls back to
            // the raw type when the lookup has no matching row. For example, criteria in groups 0,
            // 0, 2 and 1 produce LogicGroups 0, 1, 2.
            cmd.Parameters.AddWithValue("@id", appGroupId);
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
                dto.Criteria.Add(new AppGroupCriteriaRowDto
                {
                    AppCriteriaId    = Convert.ToInt32(rdr["AppCriteriaID"]),
                    AppCriteriaScope = rdr["AppCriteriaScope"]?.ToString() ?? "",
                    AppCriteriaType  = rdr["AppCriteriaType"]?.ToString() ?? "",
                    Label            = rdr["Label"]?.ToString() ?? "",
                    AppCriteriaTerm  = rdr["AppCriteriaTerm"]?.ToString() ?? "",
                    AltLogicGroup    = Convert.ToInt32(rdr["AltLogicGroup"])
                });
        }

        // Logic groups (distinct altlogicgroups ordered)
        dto.LogicGroups = dto.Criteria
            .Select(c => c.AltLogicGroup)
            .Distinct()
            .OrderBy(g => g)
            .ToList();

        // 3. Criteria types (label + sql)
        await using (var cmd = new NpgsqlCommand(@"
            SELECT lookup, label
            FROM   a_lookup
            WHERE  ""table""  = 'A_Appcriteria'
              AND  ""column"" = 'AppCriteriaType'
            ORDER BY ""order""", conn))
        {
            // Reads the same lookup rows that supply the criteria labels, ordered by their order
            // column. These are also the only type values ValidateCriterionAsync accepts.
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
                dto.CriteriaTypes.Add(new AppCriteriaTypeOptionDto
                {
                    Lookup = rdr["Lookup"]?.ToString() ?? "",
                    Label  = rdr["Label"]?.ToString() ?? ""
                });
        }

        // 4. Nomination (Fixed app pinned)
        if (dto.Info.CurrentApplicationFixed && !string.IsNullOrEmpty(dto.Info.CurrentApplication))
        {
            // A nomination is reported here only when the host is fixed and not empty; otherwise
            // Nomination keeps its default. GetMatchingAppsAsync works out Package and Common
            // nominations separately.
            dto.Nomination = new AppGroupNominationDto
            {
                Kind = "Fixed",
                ApplicationId = dto.Info.CurrentApplication
            };
        }

        return dto;
    }

    /// <summary>
    /// Returns null on success, or a message for the user. Validation and insert share a connection
    /// but not a transaction, so the insert repeats the duplicate test in its NOT EXISTS clause. If
    /// an identical rule is stored between the two steps, the insert adds nothing and null is still
    /// returned.
    /// </summary>
    public async Task<string?> AddCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Scope comes back as exactly Application or Vendor, and type as the lookup's own value,
        // not the text the caller sent.
        var (error, scope, type) = await ValidateCriterionAsync(conn, appGroupId, req, ct);
        if (error != null) return error;

        await using var cmd = new NpgsqlCommand(
            """
            INSERT INTO a_appcriteria (appgroupid, appcriteriatype, appcriteriaterm,
                                       altlogicgroup, nominate, appcriteriascope)
            SELECT @AppGroupID, @Type, @Term, @AltLogic, @Nominate, @Scope
            WHERE NOT EXISTS (
                SELECT 1 FROM a_appcriteria t
                WHERE t.appgroupid       = @AppGroupID
                  AND t.appcriteriatype  = @Type
                  AND t.appcriteriascope = @Scope
                  AND t.appcriteriaterm  = @Term
                  AND coalesce(t.altlogicgroup,0) = @AltLogic
                  AND coalesce(t.nominate,'')     = @Nominate
            );
            """, conn);
        cmd.Parameters.AddWithValue("@AppGroupID", appGroupId);
        cmd.Parameters.AddWithValue("@Scope", scope);
        cmd.Parameters.AddWithValue("@Type", type);
        // The term is stored as sent, untrimmed. Validation has already refused a leading space
        // for positive types, but exclusion types may still carry one.
        cmd.Parameters.AddWithValue("@Term", req.Term);
        cmd.Parameters.AddWithValue("@AltLogic", req.AltLogicGroup);
        // A null nomination is stored as an empty string. That matches the coalesce(nominate,'') =
        // '' tests this class uses to treat a rule as not nominated.
        cmd.Parameters.AddWithValue("@Nominate", req.Nominate ?? "");

        await cmd.ExecuteNonQueryAsync(ct);
        return null;
    }

    /// <summary>
    /// Checks a criterion the same way for every caller: adding it, previewing it, and creating a
    /// group from an application.
    /// </summary>
    private static async Task<(string? error, string scope, string type)> ValidateCriterionAsync(
        NpgsqlConnection conn, int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct)
    {
        // The checks run in a fixed order and the first failure is returned. Scope and type are
        // returned as far as they were resolved before the failure, so callers use them only when
        // error is null.
        if (req is null) return ("Nothing to add.", "", "");

        // Scope is trimmed and compared ignoring case, then replaced by its canonical spelling.
        // Example: " vendor " becomes Vendor. Any value other than application or vendor becomes
        // "" and is refused on the next line.
        var scope = string.Equals(req.Scope?.Trim(), "Vendor", StringComparison.OrdinalIgnoreCase) ? "Vendor"
                  : string.Equals(req.Scope?.Trim(), "Application", StringComparison.OrdinalIgnoreCase) ? "Application" : "";
        if (scope == "") return ("Choose Application or Vendor.", "", "");

        // The match type is echoed into the SQL the group is rationalised with, so it must be one of
        // the values the database itself defines.
        await using var tc = new NpgsqlCommand(
            """
            SELECT lookup::text FROM a_lookup
            WHERE  "table" = 'A_Appcriteria' AND "column" = 'AppCriteriaType' AND lookup::text = @t
            LIMIT  1
            """, conn);
        // A null type is sent as an empty string. When no lookup row matches, ExecuteScalarAsync
        // gives null, which fails the string pattern and produces the match-type message.
        tc.Parameters.AddWithValue("@t", req.Type ?? "");
        if (await tc.ExecuteScalarAsync(ct) is not string type)
            return ("Choose a match type from the list.", scope, "");

        var term = req.Term ?? "";
        // A term made only of whitespace counts as empty. The term is not trimmed from here on.
        if (string.IsNullOrWhiteSpace(term)) return ("Enter a term.", scope, type);

        // A positive term that starts with a space is refused; it is easy to leave in when pasting a name.
        var positive = !IsExclusion(type);
        if (positive && char.IsWhiteSpace(term[0]))
            return ("The term starts with a space, so it can never match a name that begins with it. Remove the space.", scope, type);

        var nominate = req.Nominate ?? "";

        // Do not add the same rule twice.
        await using var dup = new NpgsqlCommand(
            """
            SELECT
              EXISTS (SELECT 1 FROM a_appcriteria t
                      WHERE t.appgroupid = @g AND t.appcriteriatype = @type AND t.appcriteriascope = @scope
                        AND t.appcriteriaterm = @term AND coalesce(t.altlogicgroup, 0) = @alg
                        AND coalesce(t.nominate, '') = @nom) AS dup,
              EXISTS (SELECT 1 FROM a_appcriteria t
                      WHERE t.appgroupid = @g AND coalesce(t.altlogicgroup, 0) = @alg
                        AND coalesce(t.nominate, '') = ''
                        AND t.appcriteriatype::text NOT LIKE 'not like%' AND t.appcriteriatype::text NOT LIKE '<>%'
                        AND length(btrim(t.appcriteriaterm::text)) >= 3) AS haslong
            """, conn);
        // The single SELECT returns two flags in one row. The first, dup, is true for an identical
        // rule: same group, type, scope, term, branch and nomination. The second, haslong, is true
        // for any non-nominated positive rule in the same branch whose trimmed term has at least
        // three characters. Exclusions are recognised in SQL by the same prefixes IsExclusion
        // uses.
        dup.Parameters.AddWithValue("@g", appGroupId);
        dup.Parameters.AddWithValue("@type", type);
        dup.Parameters.AddWithValue("@scope", scope);
        dup.Parameters.AddWithValue("@term", term);
        dup.Parameters.AddWithValue("@alg", req.AltLogicGroup);
        dup.Parameters.AddWithValue("@nom", nominate);
        await using (var rdr = await dup.ExecuteReaderAsync(ct))
        {
            // A SELECT made of EXISTS expressions and no FROM yields exactly one row, so the
            // result of the read is not checked.
            await rdr.ReadAsync(ct);
            // The short-term rule follows the duplicate test. Example: in branch 1 holding a like
            // rule for adobe, the term "ac" passes because haslong is true; in an empty branch it
            // is refused; as a nomination it passes either way.
            if (rdr.GetBoolean(0)) return ("That rule is already in this branch.", scope, type);

            // One or two characters match a large share of all names, so such a term is allowed only
            // as a nomination or beside a longer positive term in the same branch.
            if (positive && nominate == "" && term.Trim().Length <= 2 && !rdr.GetBoolean(1))
                return ("A term of one or two characters matches too much on its own. Add a longer term to the same branch first.", scope, type);
        }

        // On success the normalised scope and the lookup's type are returned, for the caller to
        // store or to build SQL from.
        return (null, scope, type);
    }

    /// <summary>
    /// One clause for the single term being added: identical to what the real rule would generate,
    /// without touching the rule.
    /// </summary>
    private static string OneTermClause(string type, string term)
    {
        // Every {X} in the type is replaced by the term, with single quotes doubled. Example: type
        // like N'%{X}%' and term it's give like N'%it''s%', followed by ESCAPE '\' because the
        // type contains like.
        var clause = type.Replace("{X}", term.Replace("'", "''"));
        if (type.Contains("like", StringComparison.OrdinalIgnoreCase)) clause += " ESCAPE '\\' ";
        // The clause always tests a."applicationid", whatever scope a rule might have. The alias a
        // is the one MatchSourceSql gives its inner query, so the clause is written to be passed
        // as its where clause.
        return $" ( ( 1=1  and a.\"applicationid\" {clause} ) )";
    }

    /// <summary>
    /// The not like prefix is matched ignoring case, and &lt;&gt; ordinally. Every other type
    /// counts as positive.
    /// </summary>
    private static bool IsExclusion(string type)
        => type.StartsWith("not like", StringComparison.OrdinalIgnoreCase) || type.StartsWith("<>", StringComparison.Ordinal);

    /// <summary>
    /// Counts what one branch would match if the new rule were added, without writing anything.
    /// Only the chosen branch (AltLogicGroup) is tested: its existing non-nominated rules and the
    /// new one are joined by AND, and other branches of the group play no part. Matches are split
    /// into this group, ungrouped, and other groups, with the five largest other groups listed.
    /// </summary>
    public async Task<AppGroupCriteriaPreviewDto> PreviewCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req, CancellationToken ct = default)
    {
        var dto = new AppGroupCriteriaPreviewDto();
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var (error, scope, type) = await ValidateCriterionAsync(conn, appGroupId, req, ct);
        // A validation failure is returned inside the DTO, with every count left at its default.
        if (error != null) { dto.Error = error; return dto; }

        // The branch's existing rules plus the new one, joined with AND.
        var rows = new List<(string type, string term, string scope)>();
        await using (var cmd = new NpgsqlCommand(
            """
            SELECT appcriteriatype::text, coalesce(appcriteriaterm::text, ''), appcriteriascope::text
            FROM   a_appcriteria
            WHERE  appgroupid = @g AND coalesce(altlogicgroup, 0) = @alg AND coalesce(nominate, '') = ''
            """, conn))
        {
            cmd.Parameters.AddWithValue("@g", appGroupId);
            cmd.Parameters.AddWithValue("@alg", req.AltLogicGroup);
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
                rows.Add((rdr.GetString(0), rdr.GetString(1), rdr.GetString(2)));
        }
        // The new rule uses the term as sent, which is the value ValidateCriterionAsync checked.
        rows.Add((type, req.Term ?? "", scope));

        // Each rule adds and a."vendor" or and a."applicationid", then its type with {X} filled in
        // and quotes doubled, plus ESCAPE '\' for like types. Example: Vendor scope, type like
        // N'%{X}%', term Acme gives and a."vendor" like N'%Acme%' ESCAPE '\'.
        var sql = new StringBuilder();
        foreach (var row in rows)
        {
            sql.Append(" and a.\"").Append(row.scope == "Vendor" ? "vendor" : "applicationid").Append("\" ")
               .Append(row.type.Replace("{X}", row.term.Replace("'", "''")));
            if (row.type.Contains("like", StringComparison.OrdinalIgnoreCase)) sql.Append(" ESCAPE '\\' ");
        }

        // Across the whole catalogue, counted per app group.
        var matchQuery =
            """
            WITH a AS (
                SELECT coalesce(ap.appgroupid, 0)          AS gid,
                       lower(ap.applicationid::text)       AS applicationid,
                       lower(coalesce(s.vendor::text, '')) AS vendor
                FROM   application ap
                LEFT JOIN s_app_asis s ON s.applicationid = ap.applicationid)
            SELECT a.gid, coalesce(g.appgroupname::text, '') AS name, count(*)::int AS n
            FROM   a LEFT JOIN appgroup g ON g.appgroupid = a.gid
            WHERE  1=1
            """ + " " + sql.ToString().ToLowerInvariant() + """

            GROUP  BY a.gid, g.appgroupname
            """;

        // The whole fragment, terms and keywords alike, is lowercased before it is appended, and
        // the CTE lowercases applicationid and vendor, so matching ignores case on both sides.
        // Rows are grouped by current group, and 0 stands for an application without one.
        var other = new List<AppGroupCriteriaPreviewGroupDto>();
        // Allowed 60 seconds, since the query runs over the whole catalogue.
        await using (var cmd = new NpgsqlCommand(matchQuery, conn) { CommandTimeout = 60 })
        await using (var rdr = await cmd.ExecuteReaderAsync(ct))
            while (await rdr.ReadAsync(ct))
            {
                // Every row adds to Matches. Rows for this group and for group 0 are totalled
                // separately, and each other group becomes one entry. Example: for group 7, rows
                // (7, 40), (0, 12) and (9, 5) give Matches 57, InThisGroup 40, Unassigned 12, and
                // one other group holding 5.
                var gid = rdr.GetInt32(0);
                var n = rdr.GetInt32(2);
                dto.Matches += n;
                if (gid == appGroupId) dto.InThisGroup += n;
                else if (gid == 0) dto.Unassigned += n;
                else other.Add(new AppGroupCriteriaPreviewGroupDto { AppGroupId = gid, AppGroupName = rdr.GetString(1), Applications = n });
            }

        dto.InOtherGroups = other.Sum(o => o.Applications);
        dto.OtherGroups = other.Count;
        // Sorted largest first, ties broken by name, at most five entries. InOtherGroups and
        // OtherGroups still cover every other group, not just the five.
        dto.TopOtherGroups = other.OrderByDescending(o => o.Applications).ThenBy(o => o.AppGroupName).Take(5).ToList();
        return dto;
    }

    /// <summary>
    /// An id of 0 returns before a connection is opened. Any other id is deleted if present, and a
    /// missing one raises no error.
    /// </summary>
    public async Task DeleteCriteriaAsync(int criteriaId, CancellationToken ct = default)
    {
        if (criteriaId == 0) return;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand("DELETE FROM a_appcriteria WHERE appcriteriaid = @id", conn);
        cmd.Parameters.AddWithValue("@id", criteriaId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Null, empty or "-" clears the host and its fixed flag together, whatever fixedFlag says. Any
    /// other id is stored as given, together with fixedFlag. An unknown group id updates no rows
    /// and raises nothing.
    /// </summary>
    public async Task SetCurrentApplicationAsync(int appGroupId, string? applicationId, bool fixedFlag, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        if (string.IsNullOrEmpty(applicationId) || applicationId == "-")
        {
            await using var cmd = new NpgsqlCommand(
                "UPDATE appgroup SET currentapplication = '', currentapplicationfixed = false WHERE appgroupid = @id", conn);
            cmd.Parameters.AddWithValue("@id", appGroupId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            await using var cmd = new NpgsqlCommand(
                "UPDATE appgroup SET currentapplication = @app, currentapplicationfixed = @fix WHERE appgroupid = @id", conn);
            cmd.Parameters.AddWithValue("@id", appGroupId);
            cmd.Parameters.AddWithValue("@app", applicationId);
            cmd.Parameters.AddWithValue("@fix", fixedFlag);
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Re-maps a group from its rules. It optionally stores a nominated host, asks
    /// rationalise_critera for the group's where clause, and, if that clause is not blank, releases
    /// the group's members and assigns every matching application the group may take. With a blank
    /// clause nothing is released or assigned, and Ran is never set.
    /// </summary>
    public async Task<AppGroupCommitResultDto> CommitMappingAsync(int appGroupId, AppGroupCommitRequest req, CancellationToken ct = default)
    {
        var result = new AppGroupCommitResultDto();

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The nomination is written only when the host is not fixed. It runs outside the later
        // transaction, so it stays even if the mapping below fails.
        if (!req.AppGroupBitFixed && !string.IsNullOrWhiteSpace(req.NominatedApplication))
        {
            await using var nomCmd = new NpgsqlCommand(
                "UPDATE appgroup SET currentapplication = @app WHERE appgroupid = @id", conn);
            nomCmd.Parameters.AddWithValue("@id", appGroupId);
            nomCmd.Parameters.AddWithValue("@app", req.NominatedApplication);
            await nomCmd.ExecuteNonQueryAsync(ct);
        }

        // The scalar result is the where clause for the group's rules. A null result becomes an
        // empty string, which skips the mapping.
        await using (var ratCmd = new NpgsqlCommand("SELECT rationalise_critera(@id)", conn))
        {
            ratCmd.Parameters.AddWithValue("@id", appGroupId);
            result.WhereClause = (await ratCmd.ExecuteScalarAsync(ct))?.ToString() ?? "";
        }

        if (!string.IsNullOrWhiteSpace(result.WhereClause))
        {
            // A product group may also take applications from groups that are not products.
            bool isProduct = false;
            // The primary flag of the group's type decides what it may take. Anything but a true
            // bool, including a group row that is missing, counts as not a product.
            await using (var prodChk = new NpgsqlCommand(
                """
                SELECT coalesce(t."primary", false)
                FROM   appgroup g LEFT JOIN a_appgrouptype t ON t.appgrouptype = g.appgrouptype
                WHERE  g.appgroupid = @id
                """, conn))
            {
                prodChk.Parameters.AddWithValue("@id", appGroupId);
                isProduct = await prodChk.ExecuteScalarAsync(ct) is true;
            }

            // Reset, count and assignment share this transaction, so other sessions see either the
            // old membership or the new one, never the released state in between.
            await using var tx = await conn.BeginTransactionAsync(ct);

            // The group's members are released first, then matched again by its rules.
            await using (var resetCmd = new NpgsqlCommand(
                "UPDATE application SET appgroupid = 0 WHERE appgroupid = @id", conn, tx))
            {
                // Members are reset to 0 inside the same transaction before matching. They
                // therefore read as ungrouped in MatchSourceSql and can rejoin under either rule
                // for addWhere.
                resetCmd.Parameters.AddWithValue("@id", appGroupId);
                await resetCmd.ExecuteNonQueryAsync(ct);
            }

            // Non-products take only ungrouped applications; products also take applications whose
            // current group is not a product. Example: an application in a product group stays
            // where it is in both cases, while one in a non-product group moves only into a
            // product group.
            var addWhere = isProduct
                ? "(coalesce(currentappgroupid, 0) = 0 OR NOT currentisproduct)"
                : "coalesce(currentappgroupid, 0) = 0";

            // MatchSourceSql ends with its own WHERE, so further tests are appended with AND. Its
            // rows leave out applications whose current group has a negative type, because those
            // pass neither appgrouptype >= 0 nor IS NULL.
            var matchSource = MatchSourceSql(appGroupId, result.WhereClause);
            var assignSql =
        $"""

            UPDATE application AS target
            SET appgroupid = source.appgroupid
            FROM ({matchSource} AND {addWhere}) AS source
            WHERE target.applicationid = source.applicationid;
            """;

            // Matches that stay where they are, because their current group keeps them.
            await using (var checkCmd = new NpgsqlCommand(
                $"SELECT count(*) FROM ({matchSource} AND NOT {addWhere}) AS skipped", conn, tx))
            {
                checkCmd.CommandTimeout = 300;
                // Counted before the UPDATE. Afterwards, newly assigned rows would have this group
                // as their current group and fail addWhere, so a count taken later would include
                // them as skipped.
                result.Skipped = Convert.ToInt32(await checkCmd.ExecuteScalarAsync(ct));
            }

            await using (var cmd = new NpgsqlCommand(assignSql, conn, tx))
            {
                cmd.CommandTimeout = 300;
                // Mapped is the row count PostgreSQL reports for the UPDATE.
                result.Mapped = await cmd.ExecuteNonQueryAsync(ct);
            }

            // Ran is set only after a successful commit. An exception before the commit leaves the
            // transaction uncommitted and propagates to the caller.
            await tx.CommitAsync(ct);
            result.Ran = true;
        }

        return result;
    }

    // ── Create from a chosen application ─────────────────────────────────────

    /// <summary>
    /// One source row per catalogue entry, with the application's current group and whether that
    /// group is a product, filtered by the given where clause.
    /// </summary>
    private static string MatchSourceSql(int appGroupId, string whereClause) =>
        $"""

                SELECT * FROM (
                    SELECT DISTINCT
                           aa.applicationid,
                           coalesce(b.vendor,'') AS vendor,
                           aa.packageid,
                           aa.appgroupid       AS currentappgroupid,
                           {appGroupId}        AS appgroupid,
                           ag.appgrouptype,
                           coalesce(gt."primary", false) AS currentisproduct
                    FROM   appasis b
                    LEFT JOIN application    aa ON aa.applicationid = b.applicationid
                    LEFT JOIN appgroup       ag ON ag.appgroupid    = aa.appgroupid
                    LEFT JOIN a_appgrouptype gt ON gt.appgrouptype  = ag.appgrouptype
                ) AS a
                WHERE  (appgrouptype >= 0 OR appgrouptype IS NULL)
                  AND  {whereClause}
            """;

    /// <summary>
    /// Returns null for a blank id, or for an id not found in application. The citext cast makes
    /// the lookup ignore case, and ApplicationId comes back in the catalogue's own spelling. The
    /// suggested name is built from the application's name, or from its id when the name is empty,
    /// plus the trimmed version.
    /// </summary>
    public async Task<AppGroupFromApplicationStartDto?> GetFromApplicationStartAsync(string applicationId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(applicationId)) return null;

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        var dto = await conn.QuerySingleOrDefaultAsync<AppGroupFromApplicationStartDto>(new CommandDefinition(
            """
            SELECT a.applicationid::text                 AS ApplicationId,
                   coalesce(a.name::text, '')            AS ApplicationName,
                   btrim(coalesce(a.version::text, ''))  AS Version,
                   coalesce(a.appgroupid, 0)             AS AppGroupId,
                   coalesce(g.appgroupname::text, '')    AS AppGroupName
            FROM   application a
            LEFT JOIN appgroup g ON g.appgroupid = a.appgroupid
            WHERE  a.applicationid = @app::citext
            """,
            new { app = applicationId },
            cancellationToken: ct));

        if (dto is null) return null;

        dto.SuggestedName = AppGroupFromApplicationRules.SuggestName(
            dto.ApplicationName.Length > 0 ? dto.ApplicationName : dto.ApplicationId, dto.Version);
        return dto;
    }

    /// <summary>The bit both buttons must agree on, or one of them will say yes and the other no.</summary>
    private sealed record FromApplicationChecked(string ApplicationId, string Name, string Term, string Type);

    /// <summary>
    /// Dapper fills this by the column aliases Id, Gid and GroupName. Gid is 0 for an application
    /// without a group.
    /// </summary>
    private sealed class FromApplicationRow
    {
        public string Id { get; set; } = "";
        public int Gid { get; set; }
        public string GroupName { get; set; } = "";
    }

    /// <param name="ruleGroupId"><see cref="NoGroupYet"/> while previewing; the id the new group is about
    /// to get while creating it.</param>
    private static async Task<(string? error, FromApplicationChecked? checkedRule)> CheckFromApplicationAsync(
        NpgsqlConnection conn, AppGroupFromApplicationRequest req, int ruleGroupId, bool lockApplication, CancellationToken ct)
    {
        // The checks run in order and the first failure is the answer: application given, present
        // in the catalogue, not yet grouped, name valid, name free, term long enough, then the
        // shared criterion checks. Preview and creation both call this method, so both apply the
        // same checks.
        if (req is null || string.IsNullOrWhiteSpace(req.ApplicationId)) return ("Choose an application.", null);

        // Locked while the group is being created, so nothing can put the application in another group
        // between this check and its being put in the new one.
        var found = await conn.QuerySingleOrDefaultAsync<FromApplicationRow>(new CommandDefinition(
            $"""
            SELECT a.applicationid::text              AS Id,
                   coalesce(a.appgroupid, 0)          AS Gid,
                   coalesce(g.appgroupname::text, '') AS GroupName
            FROM   application a
            LEFT JOIN appgroup g ON g.appgroupid = a.appgroupid
            WHERE  a.applicationid = @app::citext
            {(lockApplication ? "FOR UPDATE OF a" : "")}
            """,
            new { app = req.ApplicationId }, cancellationToken: ct));

        // FOR UPDATE OF a locks only the application row, and holds it only inside the caller's
        // transaction. The preview passes false and locks nothing.
        if (found is null) return ("That application is not in the catalogue.", null);
        // Any current group stops the request, including one whose row is missing and so has an
        // empty name.
        if (found.Gid != 0)
            return (found.GroupName.Length > 0
                        ? $"This application is already in the app group {found.GroupName}."
                        : "This application is already in another app group.", null);

        // CheckName returns a message or null, and hands back the cleaned name that every later
        // step uses.
        var name = AppGroupFromApplicationRules.CheckName(req.Name, out var cleanName);
        if (name != null) return (name, null);

        // App group names are unique ignoring case; say so before anything is created.
        var taken = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT appgroupname::text FROM appgroup WHERE appgroupname = @name::citext LIMIT 1",
            new { name = cleanName }, cancellationToken: ct));
        // The ::citext cast makes names differing only in case collide. This check runs before the
        // insert. A clash created by another session after it surfaces as SQLSTATE 23505 in
        // CreateFromApplicationAsync.
        if (taken != null) return ($"There is already an app group called {taken}.", null);

        var term = AppGroupFromApplicationRules.CleanTerm(req.Term);
        if (term.Length == 0) return ("Enter the part of the name the rule looks for.", null);
        // The length is measured on the cleaned term, so characters that CleanTerm removes do not
        // count toward the three.
        if (term.Length < 3) return ("Use at least three characters of the name, or the rule matches too much.", null);

        // The same criterion checks AddCriteria applies to everything else.
        var (error, scope, type) = await ValidateCriterionAsync(conn, ruleGroupId,
            new AppGroupCriteriaAddRequest { Scope = "Application", Type = "like N'%{X}%' ", Term = term, AltLogicGroup = 0, Nominate = "" }, ct);
        // The rule is set to Application scope, branch 0, not nominated, with a contains-style
        // like type. The type returned from the lookup is the one used from here on. Validation
        // runs against ruleGroupId, so while previewing it looks under NoGroupYet.
        if (error != null) return (error, null);

        // The record carries the catalogue's spelling of the application id, not the one typed.
        return (null, new FromApplicationChecked(found.Id, cleanName, term, type));
    }

    /// <summary>
    /// What the rule being typed would match: how many ungrouped applications would join, how many
    /// sit in other groups, and whether it matches the chosen application.
    /// </summary>
    public async Task<AppGroupFromApplicationPreviewDto> PreviewFromApplicationAsync(AppGroupFromApplicationRequest req, CancellationToken ct = default)
    {
        var dto = new AppGroupFromApplicationPreviewDto();

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // NoGroupYet and no lock: nothing is written and no row is held. A failed check leaves
        // every count at its default.
        var (error, checkedRule) = await CheckFromApplicationAsync(conn, req, NoGroupYet, false, ct);
        if (error != null || checkedRule == null) { dto.Error = error ?? "Nothing to check."; return dto; }

        var other = new List<AppGroupCriteriaPreviewGroupDto>();
        // MatchSourceSql is given group 0 because its constant appgroupid column is not read here.
        // Rows are grouped by the application's current group, and hasapp records whether the
        // chosen application is among that group's matches.
        var rows = await conn.QueryAsync<(int gid, string name, int n, bool hasApp)>(new CommandDefinition(
            // Counted through MatchSourceSql, the same source the new group is joined from.
            """
            SELECT coalesce(m.currentappgroupid, 0)       AS gid,
                   coalesce(g.appgroupname::text, '')     AS name,
                   count(*)::int                          AS n,
                   bool_or(m.applicationid = @app::citext) AS hasapp
            FROM   (
            """ + MatchSourceSql(0, OneTermClause(checkedRule.Type, checkedRule.Term)) + """
            ) AS m
            LEFT JOIN appgroup g ON g.appgroupid = m.currentappgroupid
            WHERE  m.applicationid IS NOT NULL   -- a catalogue row with no application has nothing to move
            GROUP  BY 1, 2
            """,
            new { app = checkedRule.ApplicationId }, commandTimeout: 60, cancellationToken: ct));
        // Dapper maps the four columns to the tuple by position. Example: rows (0, 30, true) and
        // (12, 4, false) give Joining 30, one other group holding 4, and MatchesThisApplication
        // true.
        foreach (var (gid, name, n, hasApp) in rows)
        {
            dto.MatchesThisApplication |= hasApp;
            if (gid == 0) dto.Joining += n;
            else other.Add(new AppGroupCriteriaPreviewGroupDto { AppGroupId = gid, AppGroupName = name, Applications = n });
        }
        dto.InOtherGroups = other.Sum(o => o.Applications);
        dto.OtherGroups = other.Count;
        dto.TopOtherGroups = other.OrderByDescending(o => o.Applications).ThenBy(o => o.AppGroupName).Take(5).ToList();

        // A rule that misses the chosen application still returns its counts, with NotMatched as
        // the error.
        if (!dto.MatchesThisApplication) dto.Error = NotMatched;
        return dto;
    }

    /// <summary>Creates the group, its first rule, and joins it to the application - all or nothing.</summary>
    public async Task<AppGroupFromApplicationResultDto> CreateFromApplicationAsync(AppGroupFromApplicationRequest req, CancellationToken ct = default)
    {
        var result = new AppGroupFromApplicationResultDto();

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Every step below runs in this one transaction. Nothing is visible to other sessions
        // until the commit near the end.
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // SET LOCAL limits the 15-second lock wait to this transaction. A lock not granted in
            // time raises SQLSTATE 55P03, which the handler below turns into a try-again message.
            await conn.ExecuteAsync(new CommandDefinition("SET LOCAL lock_timeout = '15s'", transaction: tx, cancellationToken: ct));
            // Without the lock two creations could draw the same next id; this serialises them.
            await conn.ExecuteAsync(new CommandDefinition("LOCK TABLE appgroup IN SHARE ROW EXCLUSIVE MODE",
                transaction: tx, cancellationToken: ct));
            // Share row exclusive mode also makes other sessions' inserts, updates and deletes on
            // appgroup wait until this transaction ends. Ids at or below 0 are ignored: with
            // groups 1 to 41 and -2, the new id is 42, and with no positive ids it is 1.
            var newId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT coalesce(max(appgroupid), 0) + 1 FROM appgroup WHERE appgroupid > 0",
                transaction: tx, cancellationToken: ct));

            // The check locks the application row, so nothing can put it in another group before it
            // joins this one.
            var (checkError, checkedRule) = await CheckFromApplicationAsync(conn, req, newId, lockApplication: true, ct);
            // A failed check rolls back, which also releases the table lock and the lock on the
            // application row.
            if (checkError != null || checkedRule is null)
            {
                result.Error = checkError ?? "Nothing to create.";
                await tx.RollbackAsync(ct);
                return result;
            }

            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO appgroup (appgroupid, appgroupname, appgrouptype, autogenerated)
                VALUES (@gid, @name, 0, false)
                """,
                new { gid = newId, name = checkedRule.Name }, transaction: tx, cancellationToken: ct));

            // The first rule: branch 0, not nominated, Application scope, with the type and term
            // exactly as checked.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                INSERT INTO a_appcriteria (appgroupid, appcriteriatype, appcriteriaterm, altlogicgroup, nominate, appcriteriascope)
                VALUES (@gid, @type, @term, 0, '', @scope)
                """,
                new { gid = newId, type = checkedRule.Type, term = checkedRule.Term, scope = "Application" },
                transaction: tx, cancellationToken: ct));

            // The same where clause the mapping commit uses.
            var whereClause = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT rationalise_critera(@gid)", new { gid = newId }, transaction: tx, cancellationToken: ct));
            // A blank clause throws. The exception is not one of the handled SQL states, so it
            // reaches the caller and the transaction is never committed.
            if (string.IsNullOrWhiteSpace(whereClause))
                throw new InvalidOperationException($"rationalise_critera gave no clause for the new app group {newId}.");

            // Only ungrouped matches join, and each joined row is marked as not a component.
            // Joined is the number of rows the UPDATE changed.
            result.Joined = await conn.ExecuteAsync(new CommandDefinition(
                $"""
                UPDATE application AS t
                SET    appgroupid = @gid, component = false
                FROM   ({MatchSourceSql(newId, whereClause)} AND coalesce(currentappgroupid, 0) = 0) AS s
                WHERE  t.applicationid = s.applicationid
                """,
                new { gid = newId }, transaction: tx, commandTimeout: 120, cancellationToken: ct));

            // The application the group was made from must have joined it; otherwise nothing is committed.
            var matchedApp = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT coalesce(appgroupid, 0) FROM application WHERE applicationid = @app::citext",
                new { app = checkedRule.ApplicationId }, transaction: tx, cancellationToken: ct));
            // Example: if the rule matches 30 ungrouped applications but not the chosen one, the
            // chosen one's group stays 0, matchedApp is 0, and the whole creation, including the
            // 30 joins, is rolled back.
            if (matchedApp != newId)
            {
                result.Error = NotMatched;
                await tx.RollbackAsync(ct);
                return result;
            }

            // Hosted by the member (not a component) with the most installs, the first by ID breaking ties.
            var current = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                $"""
                SELECT a.applicationid::text
                FROM   application a
                JOIN   appastasis ac ON ac.applicationid = a.applicationid
                WHERE  a.appgroupid = @gid AND coalesce(a.component, false) = false
                GROUP  BY a.applicationid
                ORDER  BY count(*) DESC, a.applicationid ASC
                LIMIT  1
                """, new { gid = newId }, transaction: tx, commandTimeout: 120, cancellationToken: ct));

            // When no member has any appastasis row, the query gives null and the host, device
            // mapping and count refresh are all skipped; CurrentApplication is then returned
            // empty. Devices are mapped only if the a_appgrouptype row for type 0 has maptobe
            // true, and ToBeDevices counts only pairs newly inserted.
            if (current != null)
            {
                // Written first because the device insert below reads the host from
                // appgroup.currentapplication, not from a parameter. The count refresh that
                // follows then upserts, keyed on applicationid, the number of distinct devices
                // mapped to the host.
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE appgroup SET currentapplication = @current WHERE appgroupid = @gid",
                    new { gid = newId, current }, transaction: tx, cancellationToken: ct));

                // Devices with a member installed are mapped to the host, for group types that map to
                // a target, unless they already are.
                result.ToBeDevices = await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO appasttobe (assetid, applicationid)
                    SELECT DISTINCT a.assetid, g.currentapplication
                    FROM   appastasis a
                    JOIN   application src ON src.applicationid = a.applicationid
                    JOIN   appgroup g      ON g.appgroupid      = src.appgroupid
                    JOIN   application ap  ON ap.applicationid  = g.currentapplication
                    LEFT JOIN a_appgrouptype t ON t.appgrouptype = g.appgrouptype
                    WHERE  src.appgroupid = @gid
                      AND  coalesce(g.currentapplication, '') <> ''
                      AND  t.maptobe = true
                      AND  coalesce(src.component, false) = false
                      AND  NOT EXISTS (SELECT 1 FROM appasttobe x
                                       WHERE x.assetid = a.assetid AND x.applicationid = g.currentapplication)
                    """, new { gid = newId }, transaction: tx, commandTimeout: 120, cancellationToken: ct));

                // Refreshes the host's target install count.
                await conn.ExecuteAsync(new CommandDefinition(
                    """
                    INSERT INTO s_applicationtobeinstallcount (applicationid, count, appgroupid, vendor)
                    SELECT b.applicationid, count(DISTINCT b.assetid)::int, @gid, max(i.vendor::text)
                    FROM   appasttobe b
                    LEFT JOIN appasis i ON i.applicationid = b.applicationid
                    WHERE  b.applicationid = @current::citext
                    GROUP  BY b.applicationid
                    ON CONFLICT (applicationid) DO UPDATE
                       SET count = EXCLUDED.count, appgroupid = EXCLUDED.appgroupid, vendor = EXCLUDED.vendor
                    """, new { gid = newId, current }, transaction: tx, cancellationToken: ct));
            }

            // Marks whether any member of the group is installed anywhere.
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE appgroup g
                SET    onestate = EXISTS (SELECT 1 FROM application a
                                          WHERE a.appgroupid = @gid
                                            AND EXISTS (SELECT 1 FROM appastasis ac WHERE ac.applicationid = a.applicationid))
                WHERE  g.appgroupid = @gid
                """,
                new { gid = newId }, transaction: tx, cancellationToken: ct));

            // The result is filled only after the commit, so on any handled error AppGroupId and
            // the name keep their defaults.
            await tx.CommitAsync(ct);
            result.AppGroupId = newId;
            result.AppGroupName = checkedRule.Name;
            result.CurrentApplication = current ?? "";
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "55P03")
        {
            // 55P03 is PostgreSQL's lock_not_available, raised here when the 15-second
            // lock_timeout runs out. The transaction is disposed uncommitted.
            result.Error = "App groups are being updated right now, by the nightly mapping or another change. Try again in a minute.";
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "23505")
        {
            // 23505 is PostgreSQL's unique_violation, raised when one of the inserts breaks a
            // unique constraint. The transaction is disposed uncommitted.
            result.Error = "Another app group was added at the same moment. Try again.";
        }

        return result;
    }

    /// <summary>
    /// Finds the scheduled events that refresh orphan groups. These are the active scheduled
    /// discover events of two collections, split by collection, plus the first scheduled exposure
    /// event for the orphan set. Events are ordered by their order column read as a number, with
    /// empty text as 0, and then by id.
    /// </summary>
    public async Task<AppGroupOrphanRefreshEvents> GetOrphanRefreshEventsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The active scheduled discover events that refresh the orphan app groups.
        var rows = (await conn.QueryAsync<(int eventId, string cref)>(new CommandDefinition(
            """
            SELECT e.eventid, c.cref::text
            FROM   sys_event e
            JOIN   a_collection c ON c.collectionid = e.collectionid
            WHERE  c.cref IN ('RATIONALISE_Orphans', 'DATA_INTEGRITY_AppGroup - Orphans')
              AND  coalesce(e.active, false)
              AND  lower(e.eventtype::text) = 'scheduled discover'
            ORDER  BY coalesce(nullif(e."order"::text, '')::int, 0), e.eventid
            """, cancellationToken: ct))).AsList();

        // Both lists keep the SQL order, so each starts with the event that has the lowest order
        // value.
        var rationalise = rows.Where(l => string.Equals(l.cref, "RATIONALISE_Orphans", StringComparison.OrdinalIgnoreCase)).Select(l => l.eventId).ToList();
        var dataIntegrity = rows.Where(l => string.Equals(l.cref, "DATA_INTEGRITY_AppGroup - Orphans", StringComparison.OrdinalIgnoreCase)).Select(l => l.eventId).ToList();

        // The first scheduled exposure event for the orphan app groups.
        var exposure = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            """
            SELECT eventid FROM sys_event
            WHERE  eventtype::text = 'Scheduled Exposure' AND setref::text = 'cref:AppGroup_Orphans'
            ORDER  BY eventid LIMIT 1
            """, cancellationToken: ct));

        // exposure is null when no matching exposure event exists.
        return new AppGroupOrphanRefreshEvents(rationalise, dataIntegrity, exposure);
    }

    /// <summary>
    /// Refreshes one app group's risk through cv_risk_refresh_appgroup. Returns its summary.
    /// </summary>
    public async Task<string> RefreshRiskAsync(int appGroupId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Allowed 120 seconds. A null result from the function is returned as an empty string.
        var summary = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT cv_risk_refresh_appgroup(@appGroupId)", new { appGroupId }, commandTimeout: 120, cancellationToken: ct));
        return summary ?? "";
    }

    /// <summary>
    /// The applications an app group's criteria currently match, one page at a time, with group
    /// labels for the page resolved in a second query.
    /// </summary>
    public async Task<AppGroupMatchingAppsDto> GetMatchingAppsAsync(int appGroupId, int page, int pageSize, string sort, CancellationToken ct = default)
    {
        // Inputs are clamped rather than refused: page at least 1, page size between 10 and 500.
        // Example: page 0 with size 1000 becomes page 1 with size 500.
        if (page < 1) page = 1;
        if (pageSize < 10) pageSize = 10;
        if (pageSize > 500) pageSize = 500;

        // Page is set again once the page count is known, in case it has to be lowered.
        var dto = new AppGroupMatchingAppsDto { Page = page, PageSize = pageSize };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The current host is flagged so the screen can mark it.
        var currentApp = "";
        await using (var cmd = new NpgsqlCommand(
            "SELECT coalesce(currentapplication,'') FROM appgroup WHERE appgroupid = @id LIMIT 1", conn))
        {
            cmd.Parameters.AddWithValue("@id", appGroupId);
            var o = await cmd.ExecuteScalarAsync(ct);
            // Empty when the group has no row or no host.
            currentApp = o is null || o == DBNull.Value ? "" : o.ToString() ?? "";
        }

        var allRows = new List<AppGroupMatchingAppRowDto>();
        // The function returns every match at once. Sorting and paging happen in memory below, so
        // the whole set is read on each call.
        await using (var cmd = new NpgsqlCommand("SELECT * FROM sys_rationalise_form(@id)", conn))
        {
            cmd.Parameters.AddWithValue("@id", appGroupId);
            cmd.CommandTimeout = 120;
            await using var rdr = await cmd.ExecuteReaderAsync(ct);
            while (await rdr.ReadAsync(ct))
            {
                var id = rdr["ApplicationID"]?.ToString() ?? "";
                // AppGroupID and InstallCount are read as text and parsed, so a null or
                // non-numeric value becomes 0. IsCurrentApp ignores case when comparing against
                // the host id.
                allRows.Add(new AppGroupMatchingAppRowDto
                {
                    ApplicationId  = id,
                    PackageId      = rdr["PackageID"]?.ToString() ?? "",
                    AppGroupId     = rdr["AppGroupID"] != DBNull.Value && int.TryParse(rdr["AppGroupID"].ToString(), out var g) ? g : 0,
                    Vendor         = rdr["Vendor"]?.ToString() ?? "",
                    InstallCount   = rdr["InstallCount"] != DBNull.Value && int.TryParse(rdr["InstallCount"].ToString(), out var ic) ? ic : 0,
                    IsCurrentApp   = string.Equals(id, currentApp, StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        // Nominated from the complete set, not the page: the most-installed application with a
        // package, else the most-installed one.
        if (allRows.Count > 0)
        {
            // OrderByDescending is stable, so among equal install counts the row that came first
            // from the function wins. Example: 50 installs without a package and 30 with one
            // nominate the 30 as Package; if no rows had a package, the 50 would be Common.
            var bestPackage = allRows.Where(r => !string.IsNullOrEmpty(r.PackageId)).OrderByDescending(r => r.InstallCount).FirstOrDefault();
            if (bestPackage is not null)
            {
                dto.Nomination = new AppGroupNominationDto { Kind = "Package", ApplicationId = bestPackage.ApplicationId, InstallCount = bestPackage.InstallCount, PackageId = bestPackage.PackageId };
            }
            else
            {
                var top = allRows.OrderByDescending(r => r.InstallCount).First();
                dto.Nomination = new AppGroupNominationDto { Kind = "Common", ApplicationId = top.ApplicationId, InstallCount = top.InstallCount, PackageId = top.PackageId };
            }
        }

        // Sorted in memory (the default keeps the function's order), then the requested page is cut out.
        List<AppGroupMatchingAppRowDto> rows = sort switch
        {
            "ApplicationID" => allRows.OrderBy(r => r.ApplicationId).ToList(),
            "AppGroupID"    => allRows.OrderBy(r => r.AppGroupId).ThenBy(r => r.ApplicationId).ToList(),
            "Vendor"        => allRows.OrderBy(r => r.Vendor).ThenBy(r => r.ApplicationId).ToList(),
            _               => allRows,
        };

        // Any sort value not listed keeps the function's order. Total counts every match, not just
        // the page.
        dto.Total = allRows.Count;
        // There is always at least one page, even with no rows. Example: 1,234 rows at 100 per
        // page give 13 pages, and a request for page 20 shows page 13.
        dto.PageCount = Math.Max(1, (int)Math.Ceiling(allRows.Count / (double)pageSize));
        if (page > dto.PageCount) page = dto.PageCount;
        dto.Page = page;
        // Page 13 of that example skips 1,200 rows and takes the last 34.
        var pageRows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();

        // Group info for THIS page only - one round trip instead of one per row.
        var groupIds = pageRows.Select(r => r.AppGroupId).Distinct().Where(id => id != 0).ToList();
        // Ids are distinct and group 0 is left out, so rows without a group get no lookup and keep
        // their defaults.
        if (groupIds.Count > 0)
        {
            // The ids are ints, so the IN list is just numbers separated by commas, such as
            // 3,17,42.
            var idList = string.Join(",", groupIds);
            var sql =
                "\n                SELECT g.appgroupid,\n" +
                "                       coalesce(g.appgroupname,'')     AS AppGroupName,\n" +
                "                       coalesce(t.appgrouptypename,'') AS AppGroupTypeName,\n" +
                "                       coalesce(t.style,'')            AS Style\n" +
                "                FROM   appgroup g\n" +
                "                LEFT JOIN a_appgrouptype t ON t.appgrouptype = g.appgrouptype\n" +
                "                WHERE  g.appgroupid IN (" + idList + ")";

            var groupInfo = new Dictionary<int, (string name, string typeName, string style)>();
            await using (var cmd = new NpgsqlCommand(sql, conn))
            await using (var rdr = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rdr.ReadAsync(ct))
                {
                    // Keyed by group id. A page row whose group has no appgroup row finds no entry
                    // and keeps its defaults.
                    var id = Convert.ToInt32(rdr["AppGroupID"]);
                    groupInfo[id] = (rdr["AppGroupName"]?.ToString() ?? "",
                                     rdr["AppGroupTypeName"]?.ToString() ?? "",
                                     rdr["Style"]?.ToString() ?? "");
                }
                // Runs after the page is cut, so only the rows on this page get names, type names
                // and styles.
                foreach (var r in pageRows)
                    if (groupInfo.TryGetValue(r.AppGroupId, out var gi))
                    {
                        r.AppGroupName     = gi.name;
                        r.AppGroupTypeName = gi.typeName;
                        r.Style            = gi.style;
                    }
            }
        }

        // Only the page rows are returned; Total and PageCount describe the full set.
        dto.Apps = pageRows;
        return dto;
    }
}
