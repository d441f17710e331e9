/*
 * Stores and reads an improvement and risk register, its projects with their dashboards, the
 * projects' Gantt tasks and daily progress counts in PostgreSQL through Dapper. Each method that
 * reaches the database opens its own connection. When a method writes more than one statement, it
 * wraps them in a transaction so the data change and its history notes commit together or not at
 * all. Shared SELECT constants hold the column projections, and each reader appends its own WHERE
 * and ORDER BY; private row classes receive the results and ToDto maps them to DTOs. History notes
 * are written through cv_comment_add under table names such as 'A_ProjectLog', 'A_Project',
 * 'A_ProjectName', 'A_ProjectTask' and 'A_ProjectProgress', and read back from v_comment. Project
 * creation and rename take the same transaction-scoped advisory lock, so their tag checks and
 * writes run one at a time.
 */
using System.Text.Json.Nodes;
using Application.Dtos;
using Application.Register;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Reads and writes the Improvement &amp; Risk Register with Dapper. The catalogue of types
/// is dynamic data, so it is deliberately not an EF entity.
///
/// A register entry is a row in
/// a_projectlog, and its conversation lives in v_comment against 'A_ProjectLog' — the same tables
/// the dashboard comment cards read, so an entry and a card never disagree about what was said.
/// </summary>
public sealed class RegisterRepository : IRegisterRepository
{
    /// <summary>The history table every entry's conversation is recorded against.</summary>
    private const string HistoryTable = "A_ProjectLog";

    /// <summary>
    /// Supplies a new Npgsql connection per call; nothing is kept open between methods, so each
    /// method that reaches the database opens its own connection and disposes it when the method
    /// ends.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    /// <summary>
    /// Shared projection for register entries, suffixed with a WHERE (and ORDER BY) by
    /// GetItemsAsync and GetItemAsync. Text columns are coalesced to '' and Brag is upper-cased, so
    /// callers compare 'RED', never 'red'. The lateral subquery counts history rows except type
    /// 'System', so CommentCount counts only people's comments, while LastActivity is the latest
    /// timestamp of all rows, system notes included. recordid is matched as citext against the id's
    /// text, so id 42 matches '42'. Missing metadata reads as '{}'.
    /// </summary>
    private const string ItemSelect = """
        SELECT l.projectlogid                          AS "Id",
               coalesce(l."type"::text, '')            AS "Type",
               coalesce(l.project::text, '')           AS "Tag",
               coalesce(l.title::text, '')             AS "Title",
               coalesce(l.description::text, '')       AS "Description",
               coalesce(l.owner::text, '')             AS "Owner",
               upper(coalesce(l.brag::text, ''))       AS "Brag",
               l.createdate::timestamp                 AS "CreateDate",
               coalesce(l.externalid::text, '')        AS "ExternalId",
               coalesce(l.metadata, '{}'::jsonb)::text AS "MetadataJson",
               coalesce(h.comments, 0)                 AS "CommentCount",
               h.last                                  AS "LastActivity"
        FROM   a_projectlog l
        LEFT   JOIN LATERAL (
                   SELECT count(*) FILTER (WHERE coalesce(c."type"::text, '') <> 'System')::int AS comments,
                          max(c."timestamp")                                              AS last
                   FROM   v_comment c
                   WHERE  c.recordid = (l.projectlogid::text)::citext
                     AND  c."table"  = 'A_ProjectLog'
               ) h ON true
        """;

    private const string HistorySelect = """
        SELECT c.commentid                                                            AS "Id",
               coalesce(nullif(c."type"::text, ''), 'Comment')                        AS "Type",
               coalesce(u.name, regexp_replace(coalesce(c.author::text, ''), '^.*\\', '')) AS "Author",
               c."timestamp"                                                          AS "Timestamp",
               coalesce(c.comment::text, '')                                          AS "Comment"
        FROM   v_comment c
        LEFT   JOIN LATERAL (
                   SELECT nullif(trim(a.name::text), '') AS name FROM a_user a
                   WHERE  a.auth_user = c.author ORDER BY a.userid LIMIT 1
               ) u ON true
        """;

    /// <summary>
    /// Shared projection for projects, suffixed by each project reader. Open counts the project's
    /// register entries whose Brag is not BLUE and Total counts all of them, matched by tag, so 5
    /// entries with 2 BLUE give Open 3 and Total 5. CreatedBy and UpdatedBy use the same
    /// name-or-stripped-author rule as the history. UpdatedBy and UpdatedDate come from the newest
    /// 'A_Project' history row, with ties broken by the higher commentid. Progress dates come back
    /// as 'YYYY-MM-DD' text, or '' when unset.
    /// </summary>
    private const string ProjectSelect = """
        SELECT p.projectid                                AS "Id",
               coalesce(p.name::text, '')                 AS "Name",
               coalesce(p.tag::text, '')                  AS "Tag",
               p.dashboardid                              AS "DashboardId",
               coalesce(d.reference::text, '')            AS "Reference",
               coalesce(c.open, 0)                        AS "Open",
               coalesce(c.total, 0)                       AS "Total",
               coalesce(u.name, regexp_replace(coalesce(p.createdby::text, ''), '^.*\\', '')) AS "CreatedBy",
               p.createdate                               AS "CreateDate",
               upper(coalesce(p.brag::text, ''))          AS "Brag",
               coalesce(p.keymessage::text, '')           AS "KeyMessage",
               coalesce(h.name, regexp_replace(coalesce(h.author, ''), '^.*\\', '')) AS "UpdatedBy",
               h.at                                       AS "UpdatedDate",
               coalesce(to_char(p.progressstart, 'YYYY-MM-DD'), '') AS "ProgressStart",
               coalesce(to_char(p.progressend, 'YYYY-MM-DD'), '')   AS "ProgressEnd",
               p.targetfrom                               AS "TargetFrom",
               p.targetto                                 AS "TargetTo"
        FROM   a_project p
        LEFT   JOIN brivelin_dashboard d ON d.brivelin_dashboardid = p.dashboardid
        LEFT   JOIN LATERAL (
                   SELECT (count(*) FILTER (WHERE upper(coalesce(l.brag::text, '')) <> 'BLUE'))::int AS open,
                          count(*)::int                                                          AS total
                   FROM   a_projectlog l WHERE l.project = p.tag
               ) c ON true
        LEFT   JOIN LATERAL (
                   SELECT nullif(trim(a.name::text), '') AS name FROM a_user a
                   WHERE  a.auth_user = p.createdby ORDER BY a.userid LIMIT 1
               ) u ON true
        LEFT   JOIN LATERAL (
                   SELECT c.author::text AS author, c."timestamp" AS at,
                          (SELECT nullif(trim(a.name::text), '') FROM a_user a
                            WHERE a.auth_user = c.author ORDER BY a.userid LIMIT 1) AS name
                   FROM   v_comment c
                   WHERE  c.recordid = (p.projectid::text)::citext AND c."table" = 'A_Project'
                   ORDER  BY c."timestamp" DESC, c.commentid DESC LIMIT 1
               ) h ON true
        """;

    /// <summary>
    /// Shared projection for Gantt tasks; callers add WHERE and ORDER BY. The dates are cast to
    /// timestamp because TaskRow holds DateTime, and ToDto turns them back into date text. Colour
    /// is upper-cased, and dependson comes back as an int array or null.
    /// </summary>
    private const string TaskSelect = """
        SELECT taskid                      AS "Id",
               projectid                   AS "ProjectId",
               coalesce(planid::text, '')  AS "PlanId",
               coalesce(name::text, '')    AS "Name",
               startdate::timestamp        AS "StartDate",
               enddate::timestamp          AS "EndDate",
               progress                    AS "Progress",
               upper(coalesce(colour::text, '')) AS "Colour",
               sortorder                   AS "SortOrder",
               dependson                   AS "DependsOn",
               milestone                   AS "Milestone",
               sameline                    AS "SameLine"
        FROM   a_projecttask
        """;

    public RegisterRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Builds the type catalogue, each type with the field list parsed from its stored JSON. Dapper
    /// buffers the type rows by default, so the reader is closed before the loop reuses the same
    /// open connection for live option queries.
    /// </summary>
    public async Task<List<RegisterTypeDto>> GetTypesAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Ordered by sortorder, then by name ignoring case, then by id, so types with equal
        // sortorder still come back in a fixed order. A null fields column reads as '[]', which is
        // an empty field list.
        const string sql = """
            SELECT projectlogtypeid                  AS "Id",
                   coalesce(name::text, '')          AS "Name",
                   coalesce(description::text, '')   AS "Description",
                   coalesce(colour::text, '')        AS "Colour",
                   sortorder                         AS "SortOrder",
                   active                            AS "Active",
                   coalesce(fields, '[]')::text      AS "FieldsJson"
            FROM   a_projectlogtype
            ORDER  BY sortorder, lower(name::text), projectlogtypeid
            """;

        IEnumerable<TypeRow> rows = await conn.QueryAsync<TypeRow>(new CommandDefinition(sql, cancellationToken: ct));

        // Each distinct option source is resolved only the first time it turns up rather
        // than once per type.
        Dictionary<string, List<string>?> live = new(StringComparer.OrdinalIgnoreCase);
        List<RegisterTypeDto> types = [];

        foreach (TypeRow r in rows)
        {
            List<RegisterFieldDto> fields = [];
            // Fields keep the order in which RegisterFields.Parse returns them.
            foreach (RegisterField f in RegisterFields.Parse(r.FieldsJson))
            {
                // A field that names a live source takes its options from there instead of
                // its own list, and a source that turns out to be empty is empty like any other dropdown.
                List<string>? options = f.Options.ToList();
                // Two fields naming 'class:12' cause one query, and a third naming 'CLASS:12'
                // reuses the same result because the cache key ignores case. The resolved list
                // instance is then assigned to each of those fields' DTOs.
                if (f.OptionsFrom is { } source)
                {
                    if (!live.TryGetValue(source, out List<string>? resolved))
                    {
                        // The result is cached even when it is empty, so an empty source is not
                        // queried again for a later type.
                        live[source] = resolved = await ReadOptionsAsync(conn, source, ct);
                    }
                    options = resolved;
                }

                // Product is copied to a new list, and a null RunOut becomes an empty list, so the
                // DTO does not carry null there.
                fields.Add(new RegisterFieldDto
                {
                    Key         = f.Key,
                    Label       = f.Label,
                    Kind        = f.Kind,
                    Multiline   = f.Multiline,
                    Options     = options,
                    Min         = f.Min,
                    Max         = f.Max,
                    Product     = f.Product.ToList(),
                    Closes      = f.Closes,
                    RunOut      = f.RunOut?.ToList() ?? [],
                    PanelOnly   = f.PanelOnly,
                });
            }

            // Inactive types are included as well; Active is passed through for the caller to
            // decide.
            types.Add(new RegisterTypeDto
            {
                Id          = r.Id,
                Name        = r.Name,
                Description = r.Description,
                Colour      = r.Colour,
                SortOrder   = r.SortOrder,
                Active      = r.Active,
                Fields      = fields,
            });
        }
        return types;
    }

    /// <summary>
    /// Reads a live option source. Only the two shapes the editor offers exist, and an unknown
    /// shape resolves to nothing rather than to an error — the field then reads as an empty
    /// dropdown, which is the truth about a source it cannot be.
    /// </summary>
    private static async Task<List<string>> ReadOptionsAsync(
        NpgsqlConnection conn, string source, CancellationToken ct)
    {
        // The source is split at its first colon only, so 'lookup:T.C' gives kind 'lookup' and
        // target 'T.C'. Text with no colon leaves both empty and falls through to the empty
        // result. The kind is trimmed and lower-cased, so 'Class : 12' still reads as kind 'class'
        // with target '12'.
        string[] parts = source.Split(':', 2);
        string kind    = parts.Length == 2 ? parts[0].Trim().ToLowerInvariant() : "";
        string target  = parts.Length == 2 ? parts[1].Trim() : "";

        // A class source needs a numeric target. 'class:12' lists every collection of class 12 by
        // name, sorted ignoring case, leaving out the ids in ListsThatAreNotPlaces. 'class:abc'
        // fails the parse and ends in the empty list.
        if (kind == "class" && int.TryParse(target, out int classId))
        {
            return [.. await conn.QueryAsync<string>(new CommandDefinition("""
                SELECT c.name::text
                FROM   a_collection c
                WHERE  c.collectionclassid = @classId AND NOT (c.collectionid = ANY (@skip))
                ORDER  BY lower(c.name::text)
                """, new { classId, skip = ListsThatAreNotPlaces }, cancellationToken: ct))];
        }

        if (kind == "lookup")
        {
            // The target splits at its first dot, so 'T.C' queries table T and column C. A target
            // with no dot returns the empty list.
            string[] pair = target.Split('.', 2);
            if (pair.Length == 2)
            {
                // Table and column travel as parameters and compare as citext, so their case does
                // not matter. Grouping by value places each value by its smallest order. Blank
                // values, and values beginning with 'SQL:' in any case, are left out.
                string table  = pair[0];
                string column = pair[1];

                // A lookup codes a value to its label. The values are what the register stores,
                // so each value is offered once.
                return [.. await conn.QueryAsync<string>(new CommandDefinition("""
                    SELECT min(l.lookup::text)
                    FROM   a_lookup l
                    WHERE  l."table" = @table::citext AND l."column" = @column::citext
                      AND  coalesce(l.lookup, '') <> '' AND l.lookup NOT ILIKE 'SQL:%'
                    GROUP  BY l.lookup
                    ORDER  BY min(l."order"), l.lookup
                    """, new { table, column }, cancellationToken: ct))];
            }
        }

        // Reached by an unknown kind, an unparsable class id, or a lookup target without a dot.
        return [];
    }

    public async Task<List<RegisterItemDto>> GetItemsAsync(string? tag, IReadOnlyCollection<string> types, bool includeBlue,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Each filter switches itself off on its empty value: a null or '' tag matches every
        // project, an empty types array matches every type, and includeBlue true keeps BLUE
        // entries. Tag and type compare as citext, so case is ignored. The ordering ranks RED 0,
        // AMBER 1, GREEN 2, any other or blank value 3 and BLUE 4, then puts the newest id first
        // within each rank.
        const string sql = $"""
            {ItemSelect}
            WHERE  (@tag = '' OR l.project = @tag::citext)
              AND  (cardinality(@types::text[]) = 0 OR l."type" = ANY (@types::citext[]))
              AND  (@includeBlue OR upper(coalesce(l.brag::text, '')) <> 'BLUE')
            ORDER  BY CASE upper(coalesce(l.brag::text, ''))
                          WHEN 'RED' THEN 0 WHEN 'AMBER' THEN 1 WHEN 'GREEN' THEN 2 WHEN 'BLUE' THEN 4 ELSE 3 END,
                      l.projectlogid DESC
            """;

        // The types collection is sent as a string array, which Npgsql passes as a Postgres array
        // that the SQL casts to text[] and citext[].
        IEnumerable<ItemRow> rows = await conn.QueryAsync<ItemRow>(
            new CommandDefinition(sql, new { tag = tag ?? "", types = types.ToArray(), includeBlue }, cancellationToken: ct));
        return [.. rows.Select(ToDto)];
    }

    public async Task<RegisterItemDto?> GetItemAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The WHERE starts on a new line so it follows the projection's closing lateral join.
        const string sql = ItemSelect + "\nWHERE l.projectlogid = @id";

        // An unknown id yields null, which the method passes on instead of a DTO.
        ItemRow? r = await conn.QuerySingleOrDefaultAsync<ItemRow>(new CommandDefinition(sql, new { id }, cancellationToken: ct));
        return r is null ? null : ToDto(r);
    }

    /// <summary>
    /// The metadata rides as jsonb and is read back as its own text, so a field a dashboard
    /// wrote is exactly the field that comes out.
    /// </summary>
    private static RegisterItemDto ToDto(ItemRow r) => new()
    {
        Id          = r.Id,
        Type        = r.Type,
        Tag         = r.Tag,
        Title       = r.Title,
        Description = r.Description,
        Owner       = r.Owner,
        Brag        = r.Brag,
        CreateDate  = r.CreateDate,
        ExternalId  = r.ExternalId,
        // No metadata is an empty object, not null: every caller reads the custom fields out
        // of it.
        Metadata    = (JsonNode.Parse(string.IsNullOrWhiteSpace(r.MetadataJson) ? "{}" : r.MetadataJson) as JsonObject) ?? new JsonObject(),
        CommentCount = r.CommentCount,
        LastActivity = r.LastActivity,
    };

    public async Task<List<RegisterTagDto>> GetTagsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Tags group on trimmed lower-case text, so ' Alpha', 'ALPHA' and 'alpha' count as one
        // tag, shown by the smallest trimmed spelling. Entries with a blank or null project are
        // left out. Open leaves out BLUE entries, as the project counts do.
        const string sql = """
            SELECT min(trim(project::text))                                                   AS "Tag",
                   (count(*) FILTER (WHERE upper(coalesce(brag::text, '')) <> 'BLUE'))::int   AS "Open",
                   count(*)::int                                                              AS "Total"
            FROM   a_projectlog
            WHERE  trim(coalesce(project::text, '')) <> ''
            GROUP  BY lower(trim(project::text))
            ORDER  BY lower(trim(project::text))
            """;
        return [.. await conn.QueryAsync<RegisterTagDto>(new CommandDefinition(sql, cancellationToken: ct))];
    }

    public async Task<List<string>> GetPeopleAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Collects candidate names from users, entry owners and the assignedTo key of entry
        // metadata. UNION ALL keeps duplicates, and DISTINCT ON then collapses them to one row per
        // lower-cased name. ORDER BY lower(n), n decides which spelling of each name is kept.
        // Blank and null names are dropped.
        const string sql = """
            SELECT DISTINCT ON (lower(n)) n
            FROM  (SELECT trim(name::text) AS n FROM a_user
                   UNION ALL SELECT trim(owner::text) FROM a_projectlog
                   UNION ALL SELECT trim(metadata->>'assignedTo') FROM a_projectlog) p
            WHERE  coalesce(n, '') <> ''
            ORDER  BY lower(n), n
            """;
        return [.. await conn.QueryAsync<string>(new CommandDefinition(sql, cancellationToken: ct))];
    }

    public async Task<string> GetDisplayNameAsync(string authUser, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // When several user rows share an auth_user, the lowest userid with a non-blank name wins.
        // auth_user is compared as citext.
        const string sql = """
            SELECT trim(name::text) FROM a_user
            WHERE  auth_user = @authUser::citext AND trim(coalesce(name::text, '')) <> ''
            ORDER  BY userid LIMIT 1
            """;
        string? name = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { authUser }, cancellationToken: ct));
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }
        int slash = authUser.LastIndexOf('\\');
        return slash < 0 ? authUser : authUser[(slash + 1)..];
    }

    public async Task<int> CreateAsync(RegisterItemDto item, string author, string historyNote, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The insert and its creation note share one transaction, so an entry is never saved
        // without its note, and a failed note leaves no entry.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // createdate is set by the database to current_date rather than taken from the DTO.
        // Metadata arrives as JSON text from Params and is cast to jsonb.
        const string sql = """
            INSERT INTO a_projectlog ("type", project, title, description, owner, brag, createdate, externalid, metadata)
            VALUES (@Type, @Tag, @Title, @Description, @Owner, @Brag, current_date, @ExternalId, @Metadata::jsonb)
            RETURNING projectlogid
            """;
        // RETURNING hands back the new projectlogid, which then becomes the record id of the
        // history row.
        int id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(sql, Params(item), tx, cancellationToken: ct));

        // Recorded as type 'System', which ItemSelect leaves out of CommentCount.
        await InsertHistoryAsync(conn, tx, id, "System", author, historyNote, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    public async Task<bool> UpdateAsync(RegisterItemDto item, string author, IReadOnlyList<string> changes, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // Every column except createdate is overwritten from the DTO, so callers must send the
        // whole entry, not only the changed fields.
        const string sql = """
            UPDATE a_projectlog
            SET    "type" = @Type, project = @Tag, title = @Title, description = @Description, owner = @Owner,
                   brag = @Brag, externalid = @ExternalId, metadata = @Metadata::jsonb
            WHERE  projectlogid = @Id
            """;
        int rows = await conn.ExecuteAsync(new CommandDefinition(sql, Params(item), tx, cancellationToken: ct));
        // Zero rows means no entry has that id. Returning before the commit lets the disposed
        // transaction roll back, and no history is written.
        if (rows == 0)
        {
            return false;
        }

        // One history entry per change reads far better under the comment card than one
        // entry that lists them.
        foreach (string change in changes)
        {
            // An empty changes list saves the update with no history entry at all.
            await InsertHistoryAsync(conn, tx, item.Id, "System", author, change, ct);
        }
        await tx.CommitAsync(ct);
        return true;
    }

    public async Task<bool> DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // The entry's history rows are removed first, in the same transaction, matched on table
        // 'A_ProjectLog' and the id as citext text.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM a_comments WHERE recordid = (@id::text)::citext AND \"table\" = 'A_ProjectLog'",
            new { id }, tx, cancellationToken: ct));

        int rows = await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM a_projectlog WHERE projectlogid = @id", new { id }, tx, cancellationToken: ct));
        // If no entry had that id, returning without a commit rolls back the history deletion when
        // the transaction is disposed.
        if (rows == 0)
        {
            return false;
        }
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Parameter object shared by CreateAsync and UpdateAsync; its property names match the @
    /// placeholders. Metadata is sent as its JSON text, which the SQL casts to jsonb. Id is not
    /// used by the insert but is needed by the update's WHERE.
    /// </summary>
    private static object Params(RegisterItemDto i) => new
    {
        i.Id,
        i.Type,
        i.Tag,
        i.Title,
        i.Description,
        i.Owner,
        i.Brag,
        i.ExternalId,
        Metadata = i.Metadata.ToJsonString(),
    };

    public async Task<List<RegisterHistoryDto>> GetHistoryAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Newest first, with commentid breaking ties between rows that share a timestamp. System
        // notes are included here, although the item list's CommentCount skips them.
        const string sql = $"""
            {HistorySelect}
            WHERE  c.recordid = (@id::text)::citext AND c."table" = 'A_ProjectLog'
            ORDER  BY c."timestamp" DESC, c.commentid DESC
            """;
        return [.. await conn.QueryAsync<RegisterHistoryDto>(new CommandDefinition(sql, new { id }, cancellationToken: ct))];
    }

    public async Task<RegisterHistoryDto> AddCommentAsync(int id, string author, string comment, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // No transaction is used: the comment is written and committed on its own, then read back.
        // The scalar from cv_comment_add is taken as the new row's commentid.
        int entryId = await InsertHistoryAsync(conn, null, id, "Comment", author, comment, ct);
        // Re-reads the new row through HistorySelect, so the caller gets the resolved author name
        // and the defaulted type exactly as GetHistoryAsync would show them.
        const string sql = $"""
            {HistorySelect}
            WHERE  c.recordid = (@id::text)::citext AND c."table" = 'A_ProjectLog' AND c.commentid = @entryId
            """;
        // QuerySingleAsync throws unless exactly one row matches, so a comment id that is not
        // found under this entry surfaces as an error.
        return await conn.QuerySingleAsync<RegisterHistoryDto>(
            new CommandDefinition(sql, new { id, entryId }, cancellationToken: ct));
    }

    public async Task<List<ProjectDto>> GetProjectsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Sorted by name ignoring case, then by id.
        const string sql = ProjectSelect + "\nORDER BY lower(p.name::text), p.projectid";
        return [.. await conn.QueryAsync<ProjectDto>(new CommandDefinition(sql, cancellationToken: ct))];
    }

    /// <summary>Read on its own rather than inside <see cref="GetProjectsAsync"/>.</summary>
    public async Task<ProjectDto?> GetProjectByDashboardAsync(int dashboardId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // When several projects point at one dashboard, the lowest projectid is returned; when
        // none does, the result is null.
        const string sql = ProjectSelect + "\nWHERE p.dashboardid = @dashboardId ORDER BY p.projectid LIMIT 1";
        return await conn.QueryFirstOrDefaultAsync<ProjectDto>(new CommandDefinition(sql, new { dashboardId }, cancellationToken: ct));
    }

    /// <summary>
    /// Reads by the dashboard's own reference, in a query of its own.
    /// </summary>
    public async Task<ProjectDto?> GetProjectByDashboardRefAsync(string reference, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The reference is matched on the joined dashboard row, so a project without a dashboard
        // can never match. The lowest projectid wins, and no match gives null.
        const string sql = ProjectSelect + "\nWHERE d.reference = @reference ORDER BY p.projectid LIMIT 1";
        return await conn.QueryFirstOrDefaultAsync<ProjectDto>(new CommandDefinition(sql, new { reference }, cancellationToken: ct));
    }

    public async Task<ProjectDto?> GetProjectAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // QueryFirstOrDefault returns null for an unknown id.
        const string sql = ProjectSelect + "\nWHERE p.projectid = @id";
        return await conn.QueryFirstOrDefaultAsync<ProjectDto>(new CommandDefinition(sql, new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// Brag and keymessage written together, and the history note alongside them.
    /// </summary>
    public async Task<bool> UpdateProjectAsync(ProjectDto project, string author, IReadOnlyList<string> changes,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // Only brag and keymessage are written; every other field of the ProjectDto is ignored
        // here.
        const string update = """
            UPDATE a_project SET brag = @Brag, keymessage = @KeyMessage WHERE projectid = @Id
            """;
        int rows = await conn.ExecuteAsync(new CommandDefinition(update,
            new { project.Id, project.Brag, project.KeyMessage }, tx, cancellationToken: ct));
        // An unknown id returns before the commit, so nothing is saved and no history is written.
        if (rows == 0)
        {
            return false;
        }

        // One history entry per change: two dated entries read better under the comment
        // card than one that lists both.
        const string comment = "SELECT cv_comment_add('A_Project', @id::text, 'System', @author, @change)";
        // Each note is written under 'A_Project', the table ProjectSelect reads for UpdatedBy and
        // UpdatedDate, so the newest note here becomes the project's last update.
        foreach (string change in changes)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                comment, new { id = project.Id, author, change }, tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Creating a project cannot leave a register with no dashboard, so the two rows are
    /// made together or not at all. The dashboard is a copy of the project template.
    /// </summary>
    public async Task<ProjectDto> CreateProjectAsync(string name, string tag, string author, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Any exception thrown below, such as a taken tag or a missing template, leaves the
        // transaction uncommitted, so disposing it rolls back every write and releases the
        // advisory lock.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // Two projects created in the same instant could otherwise be given the one tag.
        // A transaction lock makes the tag decision, the dashboard reference decision, and
        // the two inserts one observable step for every other project creation.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('cv.register.project-create'))",
            transaction: tx, cancellationToken: ct));

        // The tag is the register's own key: every entry carries it. Two projects cannot
        // share one, so a tag that is already taken is refused.
        const string tagTaken = "SELECT EXISTS (SELECT 1 FROM a_project WHERE tag = @tag::citext)";
        // The check compares as citext, so 'abc' is refused when 'ABC' already exists.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(tagTaken, new { tag }, tx, cancellationToken: ct)))
        {
            throw new ArgumentException($"There is already a project with the short name {tag}.");
        }

        // Templates are dashboards with reference 'PROJECT' and a negative id. Sorting negative
        // ids in descending order picks the one closest to zero, so between -3 and -7 it takes -3.
        const string templateSql = """
            SELECT "type"::text AS "Type", description::text AS "Description", json::text AS "Json",
                   requestdata::text AS "RequestData", "role"::text AS "Role"
            FROM   brivelin_dashboard
            WHERE  reference = @reference::citext AND brivelin_dashboardid < 0
            ORDER  BY brivelin_dashboardid DESC LIMIT 1
            """;
        // No template row means no project can be made: an ArgumentException aborts the method
        // before anything is written.
        TemplateRow template = await conn.QueryFirstOrDefaultAsync<TemplateRow>(
            new CommandDefinition(templateSql, new { reference = "PROJECT" }, tx, cancellationToken: ct))
            ?? throw new ArgumentException("The project template dashboard is missing, so no project dashboard can be made.");

        // The dashboard reference comes from the tag, and is made unique by appending
        // "_2", then "_3", rather than colliding with an existing dashboard.
        string stem = ProjectTemplate.ReferenceFor(tag);
        string reference = stem;
        // The loop tries the bare stem first and adds a suffix only once the stem is taken. If
        // stem S is free it is used; if S is taken, S_2 is tried; if both are taken, S_3. Each
        // probe compares as citext and runs inside the locked transaction.
        for (int n = 2; await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM brivelin_dashboard WHERE reference = @reference::citext)",
            new { reference }, tx, cancellationToken: ct)); n++)
        {
            reference = $"{stem}_{n}";
        }

        // The template's type, description, request data and role are copied as read. Its JSON
        // passes through ProjectTemplate.Apply with the new name and tag, and a null template JSON
        // is treated as ''. The title becomes the project name, and the function's scalar result
        // is taken as the new dashboard's id.
        const string addTemplate = """
            SELECT jobsondashboardaddeditdo(0, @type, @des, @json, @title, @rdt, @reference, @role)
            """;
        int dashboardId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(addTemplate, new
        {
            type      = template.Type,
            des       = template.Description,
            json      = ProjectTemplate.Apply(template.Json ?? "", name, tag),
            title     = name,
            rdt       = template.RequestData,
            reference,
            role      = template.Role,
        }, tx, cancellationToken: ct));

        // createdby stores the author as given; ProjectSelect later turns it into a display name.
        const string insert = """
            INSERT INTO a_project (name, tag, dashboardid, createdby)
            VALUES (@name, @tag, @dashboardId, @author)
            RETURNING projectid
            """;
        int id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(insert,
            new { name, tag, dashboardId, author }, tx, cancellationToken: ct));

        // Committing here also releases the advisory lock, so the reread below runs outside the
        // transaction.
        await tx.CommitAsync(ct);

        const string reread = ProjectSelect + "\nWHERE p.projectid = @id";
        // Re-reading through ProjectSelect gives the returned DTO the same computed counts, names
        // and reference as GetProjectAsync returns.
        return await conn.QueryFirstAsync<ProjectDto>(new CommandDefinition(reread, new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// The register tile is a named link to its project's dashboard, so the two are renamed
    /// together.
    ///
    /// The project row's tag travels with it because the tag is the key, and every register
    /// entry carrying the old tag is moved to the new one. The dashboard's JSON, its title,
    /// its draft and the menu pins that point at it are rewritten too, and a version is
    /// recorded around the change.
    /// </summary>
    public async Task<ProjectDto?> RenameProjectAsync(int id, string name, string tag, string author, IReadOnlyList<string> changes,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // The create method holds this same lock for its tag and dashboard-reference
        // reservation, so a project cannot be created with the new tag between the check
        // below and the rename.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('cv.register.project-create'))",
            transaction: tx, cancellationToken: ct));

        // FOR UPDATE locks the project row until the commit. Its current name and tag are needed
        // to find the entries, the dashboard text and the pins that carry them.
        const string load = """
            SELECT projectid AS "Id", coalesce(name::text, '') AS "Name", coalesce(tag::text, '') AS "Tag", dashboardid AS "DashboardId"
            FROM   a_project WHERE projectid = @id FOR UPDATE
            """;
        ProjectKeyRow? old = await conn.QueryFirstOrDefaultAsync<ProjectKeyRow>(new CommandDefinition(load, new { id }, tx, cancellationToken: ct));
        // An unknown id returns null before any write, and the uncommitted transaction releases
        // the lock when it is disposed.
        if (old is null)
        {
            return null;
        }

        // A different project's tag cannot be taken: two projects cannot share a tag.
        const string tagTaken = "SELECT EXISTS (SELECT 1 FROM a_project WHERE tag = @tag::citext AND projectid <> @id)";
        // projectid <> @id lets a project keep its own tag, including a change of case only, such
        // as 'abc' to 'ABC'.
        if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(tagTaken, new { tag, id }, tx, cancellationToken: ct)))
        {
            throw new ArgumentException($"There is already a project with the short name {tag}.");
        }

        const string keys = """
            UPDATE a_project SET name = @name, tag = @tag WHERE projectid = @id
            """;
        // Name and tag are written even when they are unchanged.
        await conn.ExecuteAsync(new CommandDefinition(keys, new { name, tag, id }, tx, cancellationToken: ct));

        // The comparison is ordinal, so a case-only change such as 'abc' to 'ABC' still rewrites
        // the entries. The WHERE matches the old tag as citext, so entries stored in any case of
        // it move to the new tag.
        if (!string.Equals(old.Tag, tag, StringComparison.Ordinal))
        {
            const string entries = "UPDATE a_projectlog SET project = @tag WHERE project = @oldTag::citext";
            await conn.ExecuteAsync(new CommandDefinition(entries, new { tag, oldTag = old.Tag }, tx, cancellationToken: ct));
        }

        // Negative ids belong to templates, so only a positive id is rewritten. A project with no
        // dashboard skips straight to the history notes.
        if (old.DashboardId is { } dashboardId && dashboardId > 0)
        {
            const string loadDash = """
                SELECT coalesce(json::text, '') AS "Json", coalesce(reference::text, '') AS "Reference"
                FROM   brivelin_dashboard WHERE brivelin_dashboardid = @dashboardId FOR UPDATE
                """;
            // The dashboard row is locked too, so the JSON rewritten below is the same JSON that
            // was read here.
            DashboardRow? dash = await conn.QueryFirstOrDefaultAsync<DashboardRow>(
                new CommandDefinition(loadDash, new { dashboardId = old.DashboardId }, tx, cancellationToken: ct));
            // A dashboard id with no matching row is skipped without error.
            if (dash is not null)
            {
                // ProjectTemplate.Rename receives the old name and the new name and tag. If its
                // result equals the stored JSON, no version is recorded, but the title below is
                // still updated.
                string json = ProjectTemplate.Rename(dash.Json, old.Name, name, tag);
                if (json != dash.Json)
                {
                    // The first statement saves the pre-rename JSON as a version only when the
                    // dashboard has no versions yet, with a null savedby. The second records the
                    // renamed JSON with the author and a summary that joins the changes. For
                    // example, ['Name: A to B', 'Tag: a to b'] gives 'Project renamed: Name: A to
                    // B; Tag: a to b'.
                    const string version = """
                        INSERT INTO brivelin_dashboard_version (brivelin_dashboardid, json, summary, savedby)
                        SELECT @dashboardId, @before, 'The version before the project was renamed', NULL
                        WHERE  NOT EXISTS (SELECT 1 FROM brivelin_dashboard_version WHERE brivelin_dashboardid = @dashboardId);
                        INSERT INTO brivelin_dashboard_version (brivelin_dashboardid, json, summary, savedby)
                        VALUES (@dashboardId, @json, @summary, @author);
                        """;
                    await conn.ExecuteAsync(new CommandDefinition(version, new
                    {
                        dashboardId = old.DashboardId,
                        before = dash.Json,
                        json,
                        summary = "Project renamed: " + string.Join("; ", changes),
                        author,
                    }, tx, cancellationToken: ct));
                }
                // json equals the stored JSON when Rename changed nothing, so in that case this
                // write changes only the title.
                const string row = """
                    UPDATE brivelin_dashboard SET json = @json, title = @name WHERE brivelin_dashboardid = @dashboardId
                    """;
                await conn.ExecuteAsync(new CommandDefinition(
                    row, new { json, name, dashboardId = old.DashboardId }, tx, cancellationToken: ct));

                // The draft, if there is one, is locked and read as text. No draft row gives null,
                // and the refresh is skipped.
                const string draftJson = "SELECT json::text FROM brivelin_dashboard_draft WHERE brivelin_dashboardid = @dashboardId FOR UPDATE";
                string? draft = await conn.ExecuteScalarAsync<string>(new CommandDefinition(draftJson, new { dashboardId = old.DashboardId }, tx, cancellationToken: ct));
                if (draft is not null)
                {
                    // The draft gets the same rename. Its basehash is reset to the md5 of the
                    // dashboard JSON written just above in this transaction, so the draft is
                    // recorded as based on the renamed dashboard.
                    const string refreshDraft = """
                        UPDATE brivelin_dashboard_draft
                        SET    json = @draftJson,
                               basehash = (SELECT md5(coalesce(json, '{}')::text) FROM brivelin_dashboard WHERE brivelin_dashboardid = @dashboardId)
                        WHERE  brivelin_dashboardid = @dashboardId
                        """;
                    await conn.ExecuteAsync(new CommandDefinition(refreshDraft,
                        new { draftJson = ProjectTemplate.Rename(draft, old.Name, name, tag), dashboardId = old.DashboardId }, tx, cancellationToken: ct));
                }

                // A menu pin links to the reference and shows the old name, so the pin is
                // found by both and renamed with the project.
                if (dash.Reference.Length > 0 && !string.Equals(old.Name, name, StringComparison.Ordinal))
                {
                    // The URL and the name both compare ignoring case. A pin whose name differs
                    // from the old project name does not match and keeps its own name.
                    const string pin = """
                        UPDATE a_menuuserpin SET name = @name
                        WHERE  lower(url) = lower('/dashboard/' || @reference) AND lower(name) = lower(@oldName)
                        """;
                    await conn.ExecuteAsync(new CommandDefinition(pin,
                        new { name, reference = dash.Reference, oldName = old.Name }, tx, cancellationToken: ct));
                }
            }
        }

        // Rename notes go under 'A_ProjectName' rather than 'A_Project', so they do not change the
        // UpdatedBy and UpdatedDate that ProjectSelect reads.
        const string comment = "SELECT cv_comment_add('A_ProjectName', @id::text, 'System', @author, @change)";
        foreach (string change in changes)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                comment, new { id, author, change }, tx, cancellationToken: ct));
        }

        // The commit releases both row locks and the advisory lock. The reread then returns the
        // project with its new name, tag, counts and reference.
        await tx.CommitAsync(ct);

        const string reread = ProjectSelect + "\nWHERE p.projectid = @id";
        return await conn.QueryFirstAsync<ProjectDto>(new CommandDefinition(reread, new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// What deleting this project removes, counted without removing anything.
    /// </summary>
    public async Task<ProjectDeleteImpactDto?> GetProjectDeleteImpactAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Runs the same counting query the delete uses, but outside a transaction. An unknown id
        // gives null because the query then returns no row.
        return await conn.QueryFirstOrDefaultAsync<ProjectDeleteImpactDto>(new CommandDefinition(DeleteImpactSelect, new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// Everything that belongs to the project, and nothing else.
    ///
    /// The count and the delete are deliberately not one statement. A data-modifying CTE in
    /// Postgres reads every table from the snapshot taken before the statement began, so a
    /// statement that counts and deletes in one WITH would report the rows it removed.
    ///
    /// Template dashboards carry negative ids, so only a dashboard with a positive id is
    /// counted and removed.
    /// </summary>
    private const string DeleteImpactSelect = """
        SELECT p.projectid                       AS "Id",
               coalesce(p.name::text, '')        AS "Name",
               coalesce(p.tag::text, '')         AS "Tag",
               coalesce(d.reference::text, '')   AS "Reference",
               (SELECT count(*)::int FROM a_projectlog l      WHERE l.project = p.tag)              AS "RegisterItems",
               (SELECT count(*)::int FROM a_projecttask t     WHERE t.projectid = p.projectid)      AS "Tasks",
               (SELECT count(*)::int FROM a_projectprogress r WHERE r.projectid = p.projectid)      AS "RecordedCounts",
               (SELECT count(*)::int FROM a_menuuserpin m
                 WHERE d.reference IS NOT NULL AND lower(m.url) = lower('/dashboard/' || d.reference::text))  AS "Pins",
               (SELECT count(*)::int FROM contact c
                 WHERE d.reference IS NOT NULL AND c.itemid = d.reference AND c.itemtype = 'A_Dashboard')  AS "Recipients",
               (SELECT count(*)::int FROM a_binarystore b
                 WHERE d.reference IS NOT NULL AND b."table" = 'A_DashBoard' AND b."type" = 'Report'
                   AND b.recordid = d.reference)                                                    AS "Snapshots"
        FROM   a_project p
        LEFT   JOIN brivelin_dashboard d ON d.brivelin_dashboardid = p.dashboardid AND d.brivelin_dashboardid > 0
        WHERE  p.projectid = @id
        """;

    public async Task<ProjectDeleteImpactDto?> DeleteProjectAsync(int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // The project row is read first and locked: its tag is what the register entries
        // match by, and its dashboard is what goes with it.
        const string load = """
            SELECT projectid AS "Id", coalesce(name::text, '') AS "Name", coalesce(tag::text, '') AS "Tag", dashboardid AS "DashboardId"
            FROM   a_project WHERE projectid = @id FOR UPDATE
            """;
        ProjectKeyRow? project = await conn.QueryFirstOrDefaultAsync<ProjectKeyRow>(
            new CommandDefinition(load, new { id }, tx, cancellationToken: ct));
        // An unknown id returns null, and nothing is deleted.
        if (project is null)
        {
            return null;
        }

        // The impact is counted inside the transaction, after the lock and before any delete, so
        // it reports the rows the statements below are about to remove. It is also the value the
        // method returns.
        ProjectDeleteImpactDto impact = await conn.QueryFirstAsync<ProjectDeleteImpactDto>(
            new CommandDefinition(DeleteImpactSelect, new { id }, tx, cancellationToken: ct));

        // The order matters. The entries' history is deleted while a_projectlog still holds the
        // entries the subquery looks up; then the entries themselves go, then the tasks, the
        // recorded progress, and the project's own history under its four table names. Entries are
        // matched by tag as citext, while tasks and progress are matched by project id.
        const string cleanUp = """
            DELETE FROM a_comments
            WHERE  "table" = 'A_ProjectLog'
              AND  recordid IN (SELECT (projectlogid::text)::citext FROM a_projectlog WHERE project = @tag::citext);
            DELETE FROM a_projectlog      WHERE project = @tag::citext;
            DELETE FROM a_projecttask     WHERE projectid = @id;
            DELETE FROM a_projectprogress WHERE projectid = @id;
            DELETE FROM a_comments
            WHERE  recordid = (@id::text)::citext
              AND  "table" IN ('A_Project', 'A_ProjectTask', 'A_ProjectProgress', 'A_ProjectName');
            """;
        await conn.ExecuteAsync(new CommandDefinition(cleanUp, new { id, tag = project.Tag }, tx, cancellationToken: ct));

        // A project with no dashboard, or with a non-positive dashboard id, skips every dashboard
        // delete; only its own rows go.
        if (project.DashboardId is { } dashboardId && dashboardId > 0)
        {
            // impact.Reference is '' when the join found no dashboard with a positive id, and then
            // the rows keyed by reference are left alone.
            if (impact.Reference.Length > 0)
            {
                // The reference is already in hand as the impact count's result.
                const string sub = """
                    DELETE FROM a_menuuserpin WHERE lower(url) = lower('/dashboard/' || @reference);
                    DELETE FROM contact       WHERE itemid = @reference::citext AND itemtype = 'A_Dashboard';
                    DELETE FROM a_binarystore WHERE "table" = 'A_DashBoard' AND "type" = 'Report' AND recordid = @reference::citext;
                    """;
                await conn.ExecuteAsync(new CommandDefinition(sub, new { reference = impact.Reference }, tx, cancellationToken: ct));
            }
            // Draft and versions are deleted before the dashboard row, and the id > 0 guard is
            // repeated on the dashboard delete itself.
            const string dash = """
                DELETE FROM brivelin_dashboard_draft   WHERE brivelin_dashboardid = @dashboardId;
                DELETE FROM brivelin_dashboard_version WHERE brivelin_dashboardid = @dashboardId;
                DELETE FROM brivelin_dashboard         WHERE brivelin_dashboardid = @dashboardId AND brivelin_dashboardid > 0;
                """;
            await conn.ExecuteAsync(new CommandDefinition(dash, new { dashboardId = project.DashboardId }, tx, cancellationToken: ct));
        }

        // The project row goes last, after everything that was found through its tag and
        // dashboard.
        const string remove = "DELETE FROM a_project WHERE projectid = @id";
        await conn.ExecuteAsync(new CommandDefinition(remove, new { id }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        // Returns the counts taken before the deletes, not the affected-row counts of the
        // statements.
        return impact;
    }

    /// <summary>
    /// The project's tasks, in the order the gantt draws them.
    ///
    /// With no <paramref name="planId"/> every task of the project is returned; with one,
    /// only that plan's tasks, after any unplanned task has been given a plan.
    /// </summary>
    public async Task<List<ProjectTaskDto>> GetTasksAsync(int projectId, string? planId = null, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Both null and '' mean every task of the project, with no adoption step.
        if (string.IsNullOrEmpty(planId))
        {
            // Ordered by sortorder, then start date, then id, so tasks with equal sortorder still
            // draw in a fixed order.
            const string all = TaskSelect + "\nWHERE projectid = @projectId ORDER BY sortorder, startdate, taskid";
            IEnumerable<TaskRow> allRows = await conn.QueryAsync<TaskRow>(new CommandDefinition(all, new { projectId }, cancellationToken: ct));
            return [.. allRows.Select(ToDto)];
        }

        // An unplanned task is adopted by the dashboard's plan rather than hidden from it.
        await AdoptUnplannedTasksAsync(conn, projectId, ct);

        // Runs after adoption. Formerly unplanned tasks appear here when the dashboard's first
        // ProjectGantt item is this plan; otherwise they now carry another plan and are left out.
        const string filtered = TaskSelect + "\nWHERE projectid = @projectId AND planid = @planId ORDER BY sortorder, startdate, taskid";
        IEnumerable<TaskRow> rows = await conn.QueryAsync<TaskRow>(new CommandDefinition(filtered, new { projectId, planId }, cancellationToken: ct));
        return [.. rows.Select(ToDto)];
    }

    /// <summary>
    /// Gives a project's unplanned tasks the plan on its dashboard: the first
    /// <c>ProjectGantt</c> item's uuid, in the order the dashboard holds them.
    /// </summary>
    private static async Task AdoptUnplannedTasksAsync(System.Data.Common.DbConnection conn, int projectId, CancellationToken ct)
    {
        // An existence check comes first, so the UPDATE runs only when some task has a null or ''
        // planid.
        bool any = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM a_projecttask WHERE projectid = @projectId AND coalesce(planid::text, '') = '')",
            new { projectId }, cancellationToken: ct));
        if (!any)
        {
            return;
        }
        // The subquery picks, by array position, the first Items element whose type is
        // 'ProjectGantt' and whose uuid is not blank; json is reparsed through text as jsonb
        // before the array is walked. If the dashboard has no such item, the subquery is empty and
        // no task changes. This write has no transaction and takes effect at once.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE a_projecttask t
            SET    planid = f.uuid
            FROM  (SELECT x.it->>'uuid' AS uuid
                   FROM   a_project p
                   JOIN   brivelin_dashboard d ON d.brivelin_dashboardid = p.dashboardid
                   CROSS  JOIN LATERAL jsonb_array_elements((d.json::text)::jsonb->'Items') WITH ORDINALITY x(it, ord)
                   WHERE  p.projectid = @projectId
                     AND  x.it->>'type' = 'ProjectGantt'
                     AND  coalesce(x.it->>'uuid', '') <> ''
                   ORDER  BY x.ord
                   LIMIT  1) f
            WHERE  t.projectid = @projectId AND coalesce(t.planid::text, '') = ''
            """, new { projectId }, cancellationToken: ct));
    }

    public async Task<ProjectTaskDto?> GetTaskAsync(int taskId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        const string sql = TaskSelect + "\nWHERE taskid = @taskId";
        // Returns null for an unknown task id.
        TaskRow? r = await conn.QueryFirstOrDefaultAsync<TaskRow>(new CommandDefinition(sql, new { taskId }, cancellationToken: ct));
        return r is null ? null : ToDto(r);
    }

    /// <summary>
    /// Task overload of ToDto. Dates leave as text through ProjectTasks.Text, which drops the time
    /// part of the timestamps read, and a null dependson becomes an empty list.
    /// </summary>
    private static ProjectTaskDto ToDto(TaskRow r) => new()
    {
        Id          = r.Id,
        ProjectId   = r.ProjectId,
        PlanId      = r.PlanId,
        Name        = r.Name,
        StartDate   = ProjectTasks.Text(DateOnly.FromDateTime(r.StartDate)),
        EndDate     = ProjectTasks.Text(DateOnly.FromDateTime(r.EndDate)),
        Progress    = r.Progress,
        Colour      = r.Colour,
        SortOrder   = r.SortOrder,
        DependsOn   = [.. r.DependsOn ?? []],
        Milestone   = r.Milestone,
        SameLine    = r.SameLine,
    };

    /// <summary>
    /// Parameter object for the task insert and update. Dates are parsed from the DTO's text with
    /// ProjectTasks.Date, each given its field label, and sent as midnight DateTime values that the
    /// SQL casts to date. Duplicate dependencies collapse, so [4, 4, 6] becomes [4, 6].
    /// </summary>
    private static object TaskParams(ProjectTaskDto t) => new
    {
        t.Id,
        t.ProjectId,
        t.Name,
        t.Progress,
        t.Colour,
        t.Milestone,
        t.SameLine,
        // No plan is stored as null rather than an empty string.
        PlanId    = string.IsNullOrEmpty(t.PlanId) ? null : t.PlanId,
        StartDate = ProjectTasks.Date(t.StartDate, "Start").ToDateTime(TimeOnly.MinValue),
        EndDate   = ProjectTasks.Date(t.EndDate, "End").ToDateTime(TimeOnly.MinValue),
        DependsOn = t.DependsOn.Distinct().ToArray(),
    };

    public async Task<int> CreateTaskAsync(ProjectTaskDto task, string author, string historyNote,
        IReadOnlyList<int>? order = null, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // DynamicParameters wraps the task's parameter object, so author can be added beside it
        // without changing TaskParams.
        var p = new DynamicParameters(TaskParams(task));
        p.Add("author", author);

        // A new task goes after the project's last one. The returned id is what the client
        // needs next: a bar has no Id until it comes back.
        const string insert = """
            INSERT INTO a_projecttask (projectid, planid, name, startdate, enddate, progress, colour, sortorder, dependson, milestone, sameline, createdby)
            VALUES (@ProjectId, @PlanId, @Name, @StartDate::date, @EndDate::date, @Progress, @Colour,
                    coalesce((SELECT max(sortorder) FROM a_projecttask WHERE projectid = @ProjectId), 0) + 10,
                    @DependsOn, @Milestone, @SameLine, @author)
            RETURNING taskid
            """;
        // sortorder is computed inside the INSERT as the project's current highest plus 10. With
        // tasks at 10, 20 and 30 the new task gets 40; the first task of a project gets 10.
        int id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(insert, p, tx, cancellationToken: ct));

        // In the order the client sends, a 0 stands for the task just created.
        if (order is not null)
        {
            // With order [5, 0, 8] and new id 12, the order written is [5, 12, 8], giving
            // sortorders 10, 20 and 30 and replacing the max + 10 value.
            await WriteTaskOrderAsync(conn, tx, task.ProjectId, order.Select(x => x == 0 ? id : x).ToList(), ct);
        }
        // One history note per created task, under 'A_ProjectTask' against the project id, inside
        // the same transaction.
        await InsertTaskHistoryAsync(conn, tx, task.ProjectId, author, historyNote, ct);
        await tx.CommitAsync(ct);
        return id;
    }

    public async Task<bool> UpdateTaskAsync(ProjectTaskDto task, string author, IReadOnlyList<string> changes,
        IReadOnlyList<int>? order = null, int? ownLine = null, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // projectid, planid and sortorder are not in the SET list, so an update never moves a task
        // to another project or plan; its position changes only through the order list.
        const string sql = """
            UPDATE a_projecttask
            SET    name = @Name, startdate = @StartDate::date, enddate = @EndDate::date, progress = @Progress,
                   colour = @Colour, dependson = @DependsOn, milestone = @Milestone, sameline = @SameLine
            WHERE  taskid = @Id
            """;
        int rows = await conn.ExecuteAsync(new CommandDefinition(sql, TaskParams(task), tx, cancellationToken: ct));
        // No task with that id: the method returns before anything else is written, and the
        // uncommitted transaction rolls back.
        if (rows == 0)
        {
            return false;
        }

        // A line only ever starts on a user's drag: the client names the row that starts
        // its own line, and a plain edit names none.
        if (ownLine is { } own)
        {
            // Runs before the reorder. It only clears sameline on the named task, and only if that
            // task belongs to this project.
            await StartLineAsync(conn, tx, task.ProjectId, own, ct);
        }

        // Re-ordering every other row too, because inserting one between two others is not a
        // change that leaves anyone else's index alone.
        if (order is not null)
        {
            // The full order replaces the sortorder of every listed row, so [3, 7, 9] gives 10, 20
            // and 30.
            await WriteTaskOrderAsync(conn, tx, task.ProjectId, order, ct);
        }

        // One history entry per change, as the other editors do.
        foreach (string change in changes)
        {
            await InsertTaskHistoryAsync(conn, tx, task.ProjectId, author, change, ct);
        }

        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Deleting a task also takes its id out of every dependency that named it, so no edge
    /// is left pointing at a task that is gone.
    /// </summary>
    public async Task<bool> DeleteTaskAsync(ProjectTaskDto task, string author, string historyNote, int? ownLine = null, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        const string sql = "DELETE FROM a_projecttask WHERE taskid = @Id";
        // The delete matches on id alone; the DTO's ProjectId is used afterwards to scope the
        // dependency clean-up.
        int rows = await conn.ExecuteAsync(new CommandDefinition(sql, new { task.Id }, tx, cancellationToken: ct));
        if (rows == 0)
        {
            return false;
        }

        // Removes the deleted id from every dependson array in the same project. array_remove
        // takes out all occurrences, so [4, 9, 4] with id 4 becomes [9].
        const string dependencies = """
            UPDATE a_projecttask SET dependson = array_remove(dependson, @Id)
            WHERE  projectid = @ProjectId AND @Id = ANY (dependson)
            """;
        await conn.ExecuteAsync(new CommandDefinition(dependencies, new { task.Id, task.ProjectId }, tx, cancellationToken: ct));
        // Deleting the first bar of a line leaves the next one to start it, as the client
        // says.
        if (ownLine is { } own)
        {
            // The named task gets sameline cleared, and only within this project.
            await StartLineAsync(conn, tx, task.ProjectId, own, ct);
        }

        // A single history note, with the caller's text.
        await InsertTaskHistoryAsync(conn, tx, task.ProjectId, author, historyNote, ct);
        await tx.CommitAsync(ct);
        return true;
    }

    public async Task ReorderTasksAsync(int projectId, IReadOnlyList<int> taskIds, string author, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        // Writes the whole order and one fixed history note in one transaction. Ids that do not
        // belong to the project match no row, but the note is still written.
        await WriteTaskOrderAsync(conn, tx, projectId, taskIds, ct);
        await InsertTaskHistoryAsync(conn, tx, projectId, author, "Tasks put in a new order", ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Ten apart, in the order given.</summary>
    private static async Task WriteTaskOrderAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int projectId, IReadOnlyList<int> taskIds, CancellationToken ct)
    {
        // Position i gets (i + 1) * 10, so ids [7, 3, 9] get 10, 20 and 30. Tasks missing from the
        // list keep their old sortorder. One UPDATE is sent per id.
        for (int i = 0; i < taskIds.Count; i++)
        {
            // The project is part of the predicate because the client sends ids it has seen,
            // and an edited request must not be able to move a row in another project.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE a_projecttask SET sortorder = @order WHERE taskid = @id AND projectid = @projectId",
                new { order = (i + 1) * 10, id = taskIds[i], projectId }, tx, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Marks the task as starting a line of its own.
    /// </summary>
    private static Task StartLineAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int projectId, int taskId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE a_projecttask SET sameline = false WHERE taskid = @taskId AND projectid = @projectId",
            new { taskId, projectId }, tx, cancellationToken: ct));

    /// <summary>The table the history is recorded against, on the project.</summary>
    private static Task InsertTaskHistoryAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int projectId, string author, string comment, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "SELECT cv_comment_add('A_ProjectTask', @projectId::text, 'System', @author, @comment)",
            new { projectId, author, comment }, tx, cancellationToken: ct));

    /// <summary>
    /// The progress window, the target it is held against and the lines it plots, saved
    /// together with one history entry per change.
    /// </summary>
    public async Task SetProgressAsync(int projectId, DateOnly? start, DateOnly? end, decimal? targetFrom,
        decimal? targetTo, string linesJson, string author, IReadOnlyList<string> changes,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // All five columns are overwritten on every call, and a null start, end or target is
        // stored as null. linesJson has to be valid JSON text, because it is cast to jsonb.
        const string sql = """
            UPDATE a_project
            SET    progressstart = @start::date, progressend = @end::date, targetfrom = @targetFrom, targetto = @targetTo,
                   progressfeeds = @linesJson::jsonb
            WHERE  projectid = @projectId
            """;
        // The row count is not checked: an unknown project id updates nothing, but the history
        // notes below are still written and committed.
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            projectId,
            start = start?.ToDateTime(TimeOnly.MinValue),
            end   = end?.ToDateTime(TimeOnly.MinValue),
            targetFrom,
            targetTo,
            linesJson,
        }, tx, cancellationToken: ct));

        // One note per change, under 'A_ProjectProgress', the same table CaptureProgressAsync
        // writes to.
        foreach (string change in changes)
        {
            await InsertProgressHistoryAsync(conn, tx, projectId, author, change, ct);
        }
        await tx.CommitAsync(ct);
    }

    public async Task<string> GetProgressLinesJsonAsync(int projectId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Dapper's scalar is null both for an unknown project and for an unset column, so callers
        // can receive null here.
        const string sql = "SELECT progressfeeds::text FROM a_project WHERE projectid = @projectId";
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { projectId }, cancellationToken: ct));
    }

    public async Task<string> GetProgressItemDataAsync(int dashboardId, string itemUuid, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Finds the item by exact uuid among the dashboard's Items whose type is 'progress' in any
        // case, and returns its data member as JSON text. No match gives null.
        const string sql = """
            SELECT (i -> 'data')::text
            FROM   brivelin_dashboard d
            CROSS  JOIN LATERAL jsonb_array_elements((d.json::text)::jsonb -> 'Items') i
            WHERE  d.brivelin_dashboardid = @dashboardId AND i ->> 'uuid' = @itemUuid
              AND  lower(i ->> 'type') = 'progress'
            LIMIT  1
            """;
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { dashboardId, itemUuid }, cancellationToken: ct));
    }

    public async Task<string> GetFirstProgressItemDataAsync(int dashboardId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // WITH ORDINALITY numbers the Items elements, so ORDER BY i.n picks the first progress
        // item by its position in the array rather than whichever row the planner yields first.
        const string sql = """
            SELECT (i.v -> 'data')::text
            FROM   brivelin_dashboard d
            CROSS  JOIN LATERAL jsonb_array_elements((d.json::text)::jsonb -> 'Items') WITH ORDINALITY i(v, n)
            WHERE  d.brivelin_dashboardid = @dashboardId AND lower(i.v ->> 'type') = 'progress'
            ORDER  BY i.n
            LIMIT  1
            """;
        return await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { dashboardId }, cancellationToken: ct));
    }

    /// <summary>
    /// Names keyed by id, each with the name of its class, read in one statement.
    /// </summary>
    public async Task<Dictionary<int, (string Name, string Class)>> GetCollectionNamesAsync(
        IReadOnlyCollection<int> collectionIds, CancellationToken ct = default)
    {
        Dictionary<int, (string, string)> names = [];
        // An empty id list returns before any connection is opened.
        if (collectionIds.Count == 0)
        {
            return names;
        }

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Ids with no collection produce no row and are absent from the dictionary. A collection
        // with no class gets '' as its class name.
        const string sql = """
            SELECT c.collectionid, coalesce(c.name::text, ''), coalesce(cc.name::text, '')
            FROM   a_collection c
            LEFT   JOIN a_collectionclass cc ON cc.collectionclassid = c.collectionclassid
            WHERE  c.collectionid = ANY(@ids)
            """;
        // Columns map by position into the value tuple; a repeated id would only overwrite the
        // same key.
        foreach ((int id, string name, string className) in await conn.QueryAsync<(int, string, string)>(
            new CommandDefinition(sql, new { ids = collectionIds.ToArray() }, cancellationToken: ct)))
        {
            names[id] = (name, className);
        }
        return names;
    }

    /// <summary>
    /// Records today's count for each line.
    ///
    /// One UPSERT per line, on the unique (projectid, collectionid, recorddate) index, so a
    /// resend updates the day's value instead of adding beside it. A line whose collection
    /// does not exist is simply absent from the return.
    /// </summary>
    public async Task<List<ProgressCaptureValueDto>> CaptureProgressAsync(int projectId,
        IReadOnlyList<(int CollectionId, string Label)> lines, string author,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        List<ProgressCaptureValueDto> values = [];
        // Every line is counted and stored inside one transaction, so a failure part-way saves
        // none of the day's values.
        foreach ((int collectionId, string label) in lines)
        {
            // GROUP BY with a single-id WHERE yields one row when the collection exists and none
            // when it does not. A collection with no items gives 0, because count ignores the LEFT
            // JOIN's null itemid; a missing collection gives no row, which reads as null.
            const string count = """
                SELECT count(i.itemid)::numeric
                FROM   a_collection c
                LEFT   JOIN a_collectionitem i ON i.collectionid = c.collectionid
                WHERE  c.collectionid = @collectionId
                GROUP  BY c.collectionid
                """;
            decimal? value = await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(count, new { collectionId }, tx, cancellationToken: ct));
            // A null count means the collection is missing, and both the write and the returned
            // value are skipped.
            if (value.HasValue)
            {
                // recorddate is the database's current_date, so two captures on the same day
                // collide and the second one sets value, recordedby and recordedon.
                const string upsert = """
                    INSERT INTO a_projectprogress (projectid, collectionid, recorddate, value, recordedby)
                    VALUES (@projectId, @collectionId, current_date, @value, @author)
                    ON CONFLICT (projectid, collectionid, recorddate)
                    DO UPDATE SET value = EXCLUDED.value, recordedby = EXCLUDED.recordedby, recordedon = now()
                    """;
                await conn.ExecuteAsync(new CommandDefinition(upsert,
                    new { projectId, collectionId, value, author }, tx, cancellationToken: ct));
                values.Add(new ProgressCaptureValueDto { CollectionId = collectionId, Label = label, Value = value.Value });
            }
        }

        // The history note is written only when at least one line was recorded. N0 formats without
        // decimals using the current culture's grouping, so with comma grouping the note reads
        // like 'Progress recorded: Sites 1,234, Rooms 56'.
        if (values.Count > 0)
        {
            await InsertProgressHistoryAsync(conn, tx, projectId, author,
                "Progress recorded: " + string.Join(", ", values.Select(v => $"{v.Label} {v.Value:N0}")), ct);
        }

        await tx.CommitAsync(ct);
        return values;
    }

    /// <summary>
    /// Writes a 'System' note under 'A_ProjectProgress', keyed by project id, inside the caller's
    /// transaction.
    /// </summary>
    private static async Task InsertProgressHistoryAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction tx, int projectId, string author, string comment, CancellationToken ct) =>
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT cv_comment_add('A_ProjectProgress', @projectId::text, 'System', @author, @comment)",
            new { projectId, author, comment }, tx, cancellationToken: ct));

    /// <summary>Adds a history entry to a register entry and returns its id.</summary>
    private static Task<int> InsertHistoryAsync(System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction? tx, int id, string type, string author, string comment, CancellationToken ct) =>
        conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT cv_comment_add(@table, @id::text, @type, @author, @comment)",
            new { table = HistoryTable, type, id, author, comment }, tx, cancellationToken: ct));

    // A site reference list is a collection like any other, so a class option would offer
    // every such list to a dropdown that wants sites. These two known lists are left out;
    // an unfamiliar one still comes through.
    private static readonly int[] ListsThatAreNotPlaces = [-1325, -1349];

    /// <summary>
    /// Dapper target for the type query; property names match the quoted column aliases. FieldsJson
    /// holds the raw field JSON that RegisterFields.Parse reads.
    /// </summary>
    private sealed class TypeRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Colour { get; set; } = "";
        public int SortOrder { get; set; }
        public bool Active { get; set; }
        public string FieldsJson { get; set; } = "";
    }

    /// <summary>
    /// Target for ItemSelect. LastActivity is null when an entry has no history rows, because max
    /// over no rows is null.
    /// </summary>
    private sealed class ItemRow
    {
        public int Id { get; set; }
        public string Type { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Owner { get; set; } = "";
        public string Brag { get; set; } = "";
        public DateTime? CreateDate { get; set; }
        public string ExternalId { get; set; } = "";
        public string MetadataJson { get; set; } = "";
        public int CommentCount { get; set; }
        public DateTime? LastActivity { get; set; }
    }

    /// <summary>
    /// Every property is nullable because the template columns are read without coalesce. Json
    /// falls back to '' before ProjectTemplate.Apply.
    /// </summary>
    private sealed class TemplateRow
    {
        public string? Type { get; set; }
        public string? Description { get; set; }
        public string? Json { get; set; }
        public string? RequestData { get; set; }
        public string? Role { get; set; }
    }

    /// <summary>
    /// Key fields of a project, read under FOR UPDATE by rename and delete. DashboardId is null
    /// when the project has no dashboard.
    /// </summary>
    private sealed class ProjectKeyRow
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Tag { get; set; } = "";
        public int? DashboardId { get; set; }
    }

    /// <summary>
    /// Both columns arrive coalesced to '', so a dashboard with no reference reads as empty and
    /// skips the pin rename.
    /// </summary>
    private sealed class DashboardRow
    {
        public string Json { get; set; } = "";
        public string Reference { get; set; } = "";
    }

    /// <summary>
    /// Target for TaskSelect. The dates are non-nullable DateTime, and DependsOn is null when the
    /// column is null, which ToDto turns into an empty list.
    /// </summary>
    private sealed class TaskRow
    {
        public int Id { get; set; }
        public int ProjectId { get; set; }
        public string PlanId { get; set; } = "";
        public string Name { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int Progress { get; set; }
        public string Colour { get; set; } = "";
        public int SortOrder { get; set; }
        public int[]? DependsOn { get; set; }
        public bool Milestone { get; set; }
        public bool SameLine { get; set; }
    }
}
