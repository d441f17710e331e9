/*
 * Stores and resolves exposure assignments in PostgreSQL through Dapper, and sends the follow-up
 * tasks. Each public method opens its own connection from the factory. The read methods pair
 * findings or subjects with the cv_exposure_assignee and cv_exposure_task_state database functions
 * through lateral joins. References are compared by their BaseOf form, case-insensitively through
 * citext. SaveAsync normalises the input and checks it against the exposure, user and team tables
 * inside a transaction, then upserts the rule. SendAsync and SendForHolderAsync call the task-send
 * function through SendSql and tally the rows it returns with Count.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;
using System.Globalization;

namespace Persistence.Repository;

/// <summary>
/// Exposure assignment rules, resolved in the database: cv_exposure_assignee resolves
/// who holds a finding, and the manual rules live in a_exposureassignment. Teams are
/// the lists of a_collection with the teams class.
/// </summary>
public sealed class ExposureAssignmentRepository : IExposureAssignmentRepository
{
    /// <summary>The collection class of a_collection that holds the teams, as the SQL literal that
    /// the queries splice in, so no culture's negative sign can reach them.</summary>
    const string TeamsClassId = "-2326";

    /// <summary>
    /// Folds the _Summary and _List spellings of a reference to its one base reference.
    /// </summary>
    const string Base = "regexp_replace({0}::text, '_(Summary|List)$', '')";
    /// <summary>
    /// Puts expr into the Base template, so BaseOf("f.cref") gives regexp_replace(f.cref::text,
    /// '_(Summary|List)$', ''). A reference "abc_List" becomes "abc", while "abc_List_x" and
    /// "abc_list" are unchanged because the pattern is anchored and case-sensitive. Queries apply
    /// it to both sides of a comparison so that every spelling of a reference meets.
    /// </summary>
    static string BaseOf(string expr) => string.Format(Base, expr);

    /// <summary>
    /// The only instance state; each call creates, opens and disposes its own connection from it.
    /// </summary>
    readonly PgConnectionFactory _pg;

    /// <summary>
    /// Sends the task for one reference and subject; one row per recipient with its outcome.
    /// </summary>
    const string SendSql = @"select userid as userId, username as userName, outcome from cv_exposure_task_send(@cref, @subject, @note, @authUser)";

    public ExposureAssignmentRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// One row per distinct finding with the assignment that covers it, if any, the
    /// manual rules, the teams and every area that has data.
    /// </summary>
    public async Task<ExposureAssignmentOverviewDto> GetOverviewAsync(CancellationToken ct)
    {
        // Disposed when the method ends; all four queries below run on this one connection.
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // One row per row of v_exposure_finding. subjectRows counts recommendation rows whose
        // itemid differs from their cref, which are the per-subject rows, sharing this finding's
        // base reference. The empty subject asks both functions for the finding-level view. Left
        // joins keep unassigned findings, with null assignee and task columns. Security sorts
        // first, then by category, then by highest savings, with null savings treated as 0.
        string findingsSql = $@"
                select {BaseOf("f.cref")}             as cref,
                       f.category::text               as category,
                       f.type::text                   as type,
                       f.finding::text                as finding,
                       f.priority::text               as priority,
                       f.savings                      as savings,
                       coalesce(f.items, 0)           as items,
                       (select count(*) from recommendations r
                         where r.itemid <> r.cref
                           and {BaseOf("r.cref")}::citext = {BaseOf("f.cref")}::citext) as subjectRows,
                       f.subject_noun                 as subjectNoun,
                       a.assignmentid                 as assignmentId,
                       a.level                        as level,
                       a.assigneetype                 as assigneeType,
                       a.assigneeref                  as assigneeRef,
                       a.assigneename                 as assigneeName,
                       t.opentasks                    as taskOpen,
                       t.lastsent                     as taskSent,
                       t.lastclosed                   as taskClosed
                  from v_exposure_finding f
                  left join lateral cv_exposure_assignee(f.cref::text, '') a on true
                  left join lateral cv_exposure_task_state(f.cref::text, '') t on true
                 order by case f.category::text when 'Security' then 0 else 1 end,
                          f.category, coalesce(f.savings, 0) desc, f.finding";

        // findingName is the smallest "type - subtype" label among the exposures with this base
        // reference, with a trailing " Summary" or " List" removed from the subtype. Area rules
        // have an empty cref, so for them it is null. A team name comes only from a collection of
        // the teams class, so a team that is gone yields null. A user name is the trimmed
        // username, with a blank one treated as missing and the raw reference as the fallback.
        // Area rules sort first, then finding rules, then the rest.
        string rulesSql = @"
                select a.assignmentid as assignmentId,
                       a.level::text         as level,
                       a.category::text      as category,
                       a.""type""::text      as type,
                       a.cref::text          as cref,
                       a.subject::text       as subject,
                       (select min(e.""type""::text || ' - ' || regexp_replace(e.subtype::text, ' (Summary|List)$', ''))
                          from exposure e
                         where a.cref <> '' and regexp_replace(e.cref::text, '_(Summary|List)$', '')::citext = a.cref) as findingName,
                       a.assigneetype::text  as assigneeType,
                       a.assigneeref::text   as assigneeRef,
                       case a.assigneetype
                            when 'team' then (select t.name::text from a_collection t
                                               where t.collectionid = try_to_int(a.assigneeref::text)
                                                 and t.collectionclassid = " + TeamsClassId + @")
                            else coalesce((select nullif(btrim(u.username::text), '') from ""user"" u
                                            where u.userid = a.assigneeref limit 1), a.assigneeref::text)
                       end                   as assigneeName,
                       a.note::text          as note,
                       a.auth_user::text     as authUser,
                       a.dateadded           as dateAdded
                  from a_exposureassignment a
                 order by case a.level when 'area' then 0 when 'finding' then 1 else 2 end,
                          a.category, a.""type"", a.cref, a.subject";

        // The queries are awaited one after another, because one connection runs one command at a
        // time.
        var findings = (await conn.QueryAsync<ExposureAssignmentFindingDto>(new CommandDefinition(findingsSql, cancellationToken: ct))).AsList();
        var rules = (await conn.QueryAsync<ExposureAssignmentRuleDto>(new CommandDefinition(rulesSql, cancellationToken: ct))).AsList();
        // TeamsSql is a static field declared further down; it is initialised before any instance
        // exists.
        var teams = (await conn.QueryAsync<ExposureTeamDto>(new CommandDefinition(TeamsSql, cancellationToken: ct))).AsList();

        // Every area that has data, so the screen can offer them without a hard list in
        // the code.
        const string areasSql = @"
                select distinct e.category::text as category, e.""type""::text as type
                  from exposure e
                 where coalesce(e.category, '') <> '' and coalesce(e.""type"", '') <> ''
                 order by 1, 2";
        // Only category and type pairs where both are non-empty appear, each distinct pair once,
        // sorted by category then type.
        var areas = (await conn.QueryAsync<ExposureAssignmentAreaDto>(new CommandDefinition(areasSql, cancellationToken: ct))).AsList();

        return new ExposureAssignmentOverviewDto { Findings = findings, Rules = rules, Teams = teams, Areas = areas };
    }

    /// <summary>
    /// The subjects of one finding's report, each with the assignment that covers it and
    /// its task state. A reference the report does not hold returns none.
    /// </summary>
    public async Task<IReadOnlyList<ExposureAssignmentSubjectDto>> GetSubjectsAsync(string cref, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The subject is the part of itemid after the row's cref plus one separator character.
        // With cref "abc_List" (length 8) and itemid "abc_List:h1", substr starts at position 10
        // and gives "h1". The parameter also passes through BaseOf, so the caller may give any
        // spelling. The functions receive the row's own cref spelling, not the base one.
        string sql = $@"
                select s.subject          as subject,
                       s.priority         as priority,
                       s.savings          as savings,
                       a.assignmentid     as assignmentId,
                       a.level            as level,
                       a.assigneetype     as assigneeType,
                       a.assigneeref      as assigneeRef,
                       a.assigneename     as assigneeName,
                       t.opentasks        as taskOpen,
                       t.lastsent         as taskSent,
                       t.lastclosed       as taskClosed
                  from (select r.cref::text as cref,
                               substr(r.itemid::text, length(r.cref::text) + 2) as subject,
                               r.priority::text as priority, r.savings
                          from recommendations r
                         where r.itemid <> r.cref
                           and {BaseOf("r.cref")}::citext = {BaseOf("@cref")}::citext) s
                  left join lateral cv_exposure_assignee(s.cref, s.subject) a on true
                  left join lateral cv_exposure_task_state(s.cref, s.subject) t on true
                 order by coalesce(s.savings, 0) desc, s.subject";

        // The anonymous object's cref property binds @cref. A reference with no subject rows gives
        // an empty list.
        var rows = await conn.QueryAsync<ExposureAssignmentSubjectDto>(new CommandDefinition(sql, new { cref }, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// The single exposure the assignment screen assigns, with the rule that covers it
    /// and its task state, or null when no exposure has that reference.
    /// </summary>
    public async Task<ExposureAssignmentTargetDto> GetTargetAsync(string cref, string subject, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The derived table d takes the first matching exposure ordered by e.cref, so at most one
        // exposure drives the row. Its finding label is built the same way as findingName.
        // @subject is echoed back and is not checked against the report. The join back to
        // a_exposureassignment supplies the covering rule's own category and type, which are
        // filled for area rules. When d is empty, the whole query returns no row.
        string sql = $@"
                select d.cref, @subject as subject, d.category, d.type, d.finding,
                       a.assignmentid   as assignmentId,
                       a.level          as level,
                       r.category::text as ruleCategory,
                       r.""type""::text as ruleType,
                       a.assigneetype   as assigneeType,
                       a.assigneeref    as assigneeRef,
                       a.assigneename   as assigneeName,
                       t.opentasks      as taskOpen,
                       t.lastsent       as taskSent,
                       t.lastclosed     as taskClosed
                  from (select {BaseOf("e.cref")} as cref, e.category::text as category, e.""type""::text as type,
                               e.""type""::text || ' - ' || regexp_replace(e.subtype::text, ' (Summary|List)$', '') as finding
                          from exposure e
                         where {BaseOf("e.cref")}::citext = {BaseOf("@cref")}::citext
                         order by e.cref
                         limit 1) d
                  left join lateral cv_exposure_assignee(d.cref, @subject) a on true
                  left join lateral cv_exposure_task_state(d.cref, @subject) t on true
                  left join a_exposureassignment r on r.assignmentid = a.assignmentid";

        // Null here means no exposure shares the base reference, and the team query is then
        // skipped.
        var target = await conn.QuerySingleOrDefaultAsync<ExposureAssignmentTargetDto>(new CommandDefinition(sql, new { cref, subject }, cancellationToken: ct));
        if (target is null) return null;
        // The teams for the picker.
        target.Teams = (await conn.QueryAsync<ExposureTeamDto>(new CommandDefinition(TeamsSql, cancellationToken: ct))).AsList();
        return target;
    }

    /// <summary>The teams, each with its member count, for the picker.</summary>
    static readonly string TeamsSql = $@"
            select c.collectionid as id, c.name::text as name,
                   (select count(*) from a_collectionitem i where i.collectionid = c.collectionid) as members
              from a_collection c
             where c.collectionclassid = {TeamsClassId}
             order by c.name";

    /// <summary>
    /// Every finding that resolves to an assignee, its reference lowercased, with the
    /// assignee and the task state.
    /// </summary>
    public async Task<IReadOnlyList<ExposureAssignmentResolvedDto>> GetResolvedAsync(CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The inner lateral join drops findings with no assignee. The base reference is
        // lowercased, which folds together the spellings that citext comparisons elsewhere treat
        // as equal.
        string sql = @"
                select lower(" + BaseOf("f.cref") + @") as cref,
                       a.assigneetype           as assigneeType,
                       a.assigneename           as assigneeName,
                       a.level                  as level,
                       t.opentasks              as taskOpen,
                       t.lastsent               as taskSent,
                       t.lastclosed             as taskClosed
                  from v_exposure_finding f
                  join lateral cv_exposure_assignee(f.cref::text, '') a on true
                  left join lateral cv_exposure_task_state(f.cref::text, '') t on true";

        var rows = await conn.QueryAsync<ExposureAssignmentResolvedDto>(new CommandDefinition(sql, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Problems come back as a result with Error set, through Reject, rather than as exceptions.
    /// The checks run in a fixed order, so the first failing one decides the message.
    /// </summary>
    public async Task<ExposureAssignmentSaveResultDto> SaveAsync(ExposureAssignmentSaveDto rule, string authUser, CancellationToken ct)
    {
        // Level and assignee kind are also lowercased, so "Area" or "Team" are accepted. Null
        // fields become empty strings.
        string level = (rule.Level ?? "").Trim().ToLowerInvariant();
        string category = (rule.Category ?? "").Trim(), type = (rule.Type ?? "").Trim();
        string cref = (rule.Cref ?? "").Trim(), subject = (rule.Subject ?? "").Trim();
        string kind = (rule.AssigneeType ?? "").Trim().ToLowerInvariant(), who = (rule.AssigneeRef ?? "").Trim();
        // The note's error is only reported after the level and assignee checks, so those messages
        // take precedence.
        string note = CleanNote(rule.Note, out string error);
        if (level is not ("area" or "finding" or "subject"))
            return Reject("Choose what to assign: an area, a finding or one subject of a finding.");
        // Any non-empty reference passes here; it is matched against the user or team tables
        // further down.
        if (kind is not ("user" or "team") || who.Length == 0)
            return Reject("Choose a person or a team to assign to.");
        if (error is not null) return Reject(error);

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The lookups and the upsert share this transaction. An early Reject returns before
        // CommitAsync, so disposal rolls back and nothing is written.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The columns hold citext, and a bare string parameter is typed text.
        if (level == "area")
        {
            // Area rules store empty cref and subject, so within the conflict key they differ only
            // by category and type.
            cref = "";
            subject = "";
            // One of the two may be empty; it is stored as "" and the lookup below ignores it.
            if (category.Length == 0 && type.Length == 0) return Reject("Choose a category, a type or both.");
            // The pair must be one the data holds, and the stored value is the data's
            // own spelling.
            var pair = await conn.QueryFirstOrDefaultAsync<ExposureAssignmentAreaDto>(new CommandDefinition(@"
                    select case when @category = '' then '' else e.category::text end as category,
                           case when @type     = '' then '' else e.""type""::text  end as type
                      from exposure e
                     where (@category = '' or e.category = @category::citext)
                       and (@type     = '' or e.""type""  = @type::citext)
                     limit 1",
                new { category, type }, transaction: tx, cancellationToken: ct));
            // Null when no exposure row matches the non-empty parts.
            if (pair is null) return Reject("No exposure has that category and type.");
            category = pair.Category;
            type = pair.Type;
        }
        else
        {
            // Finding and subject rules store empty category and type.
            category = "";
            type = "";
            if (cref.Length == 0) return Reject("Choose the finding to assign.");
            if (level == "subject" && subject.Length == 0)
                return Reject("Choose which subject of the finding to assign.");
            // A subject sent with a finding-level rule is dropped. For subject level, only the
            // reference is looked up, not the subject.
            if (level == "finding") subject = "";
            // The reference is stored in its base spelling.
            cref = await conn.ExecuteScalarAsync<string>(new CommandDefinition($@"
                    select {BaseOf("e.cref")}
                      from exposure e
                     where {BaseOf("e.cref")}::citext = {BaseOf("@cref")}::citext
                     order by e.cref
                     limit 1",
                new { cref }, transaction: tx, cancellationToken: ct));
            // ExecuteScalarAsync gives null when the query returns no row.
            if (cref is null) return Reject("There is no exposure with that reference.");
        }

        if (kind == "user")
        {
            // The userid match is case-insensitive through citext.
            var user = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                @"select u.userid::text from ""user"" u where u.userid = @who::citext limit 1",
                new { who }, transaction: tx, cancellationToken: ct));
            if (user is null) return Reject("That person is not in the user list.");
            who = user; // keep the canonical stored form
        }
        else
        {
            // A reference that does not parse as an int skips the query and counts as a missing
            // team. It must also be a collection of the teams class.
            var team = int.TryParse(who, out int teamId)
                ? await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                    $"select c.collectionid from a_collection c where c.collectionid = @id and c.collectionclassid = {TeamsClassId}",
                    new { id = teamId }, transaction: tx, cancellationToken: ct))
                : (int?)null;
            if (team is null) return Reject("That team does not exist. Teams are the lists in Exposure Teams.");
            // The reference is stored as invariant digits, so "007" is saved as "7".
            who = team.Value.ToString(CultureInfo.InvariantCulture);
        }

        // Saving the same level, category, type, cref and subject again replaces the assignee,
        // note and author and resets dateadded. RETURNING then gives the existing row's
        // assignmentid, so the id stays stable across re-saves.
        const string sql = @"
                insert into a_exposureassignment (level, category, ""type"", cref, subject, assigneetype, assigneeref, note, auth_user)
                values (@level, @category, @type, @cref, @subject, @kind, @who, @note, @authUser)
                on conflict (level, category, ""type"", cref, subject) do update
                   set assigneetype = excluded.assigneetype,
                       assigneeref  = excluded.assigneeref,
                       note         = excluded.note,
                       auth_user    = excluded.auth_user,
                       dateadded    = now()
                returning assignmentid";

        var id = await conn.ExecuteScalarAsync<int>(new CommandDefinition(sql,
            new { level, category, type, cref, subject, kind, who, note, authUser },
            transaction: tx, cancellationToken: ct));
        // Committed only after the upsert succeeds.
        await tx.CommitAsync(ct);
        return new ExposureAssignmentSaveResultDto { AssignmentId = id };
    }

    public async Task<bool> DeleteAsync(int assignmentId, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // False when no rule had that id.
        int rows = await conn.ExecuteAsync(new CommandDefinition(
            "delete from a_exposureassignment where assignmentid = @assignmentId",
            new { assignmentId }, cancellationToken: ct));
        return rows > 0;
    }

    /// <summary>The outcome of every dispatch is counted once, into whatever total
    /// calls it.</summary>
    static void Count(ExposureTaskSendResultDto into, IEnumerable<ExposureTaskRecipientDto> rows)
    {
        // Each recipient row is appended, and its outcome is counted once. "sent" and "open" have
        // their own totals, and any other outcome, including null, counts as NotSent. Rows with
        // outcomes sent, open and failed give Sent 1, AlreadyOpen 1 and NotSent 1.
        foreach (var s in rows)
        {
            into.Recipients.Add(s);
            switch (s.Outcome)
            {
                case "sent": into.Sent++; break;
                case "open": into.AlreadyOpen++; break;
                default: into.NotSent++; break;
            }
        }
    }

    /// <summary>The note is trimmed and capped at 500 characters.</summary>
    static string CleanNote(string note, out string error)
    {
        // Null or whitespace-only input returns null with no error. The 500-character limit
        // applies after trimming. The trimmed text is still returned when it is too long, so
        // callers must check error.
        error = null;
        string trimmed = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        if (trimmed is not null && trimmed.Length > 500) error = "The note is too long (500 characters at most).";
        return trimmed;
    }

    /// <summary>
    /// Sends the task for one finding, or for one subject of it when a subject is given.
    /// A finding nobody is assigned to is answered with an error.
    /// </summary>
    public async Task<ExposureTaskSendResultDto> SendAsync(ExposureTaskSendDto send, string authUser, CancellationToken ct)
    {
        // Trimmed; an empty subject sends for the whole finding.
        string cref = (send.Cref ?? "").Trim(), subject = (send.Subject ?? "").Trim();
        string note = CleanNote(send.Note, out string error);
        // A missing reference is reported before a note that is too long.
        if (cref.Length == 0) return new ExposureTaskSendResultDto { Error = "Choose the finding to send a task for." };
        if (error is not null) return new ExposureTaskSendResultDto { Error = error };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The send function's work is kept only if CommitAsync is reached.
        await using var tx = await conn.BeginTransactionAsync(ct);

        try
        {
            // Findings is fixed at 1 because only one reference is sent. A null note is passed as
            // "".
            var result = new ExposureTaskSendResultDto { Findings = 1 };
            Count(result, await conn.QueryAsync<ExposureTaskRecipientDto>(new CommandDefinition(SendSql,
                new { cref, subject, note = note ?? "", authUser },
                transaction: tx, cancellationToken: ct)));

            // No recipient rows means no assignee. Returning before the commit lets disposal roll
            // back whatever the send function did.
            if (result.Recipients.Count == 0)
                return new ExposureTaskSendResultDto { Error = "This is not assigned to anyone. Assign it first." };

            await tx.CommitAsync(ct);
            return result;
        }
        catch (PostgresException ex) when (ex.SqlState == "P0002")
        {
            // SQLSTATE P0002 is PostgreSQL's no_data_found code and becomes the missing-reference
            // message. Other database errors propagate, also without a commit.
            return new ExposureTaskSendResultDto { Error = "There is no exposure with that reference." };
        }
    }

    /// <summary>
    /// Sends the tasks for every finding a person or team holds, optionally narrowed to
    /// one category.
    /// </summary>
    public async Task<ExposureTaskSendResultDto> SendForHolderAsync(ExposureTaskHolderSendDto send, string authUser, CancellationToken ct)
    {
        // Same normalisation as SaveAsync; the kind is lowercased to match the stored
        // assigneetype.
        string kind = (send.AssigneeType ?? "").Trim().ToLowerInvariant(), who = (send.AssigneeRef ?? "").Trim();
        string category = (send.Category ?? "").Trim();
        string note = CleanNote(send.Note, out string error);
        if (kind is not ("user" or "team") || who.Length == 0)
            return new ExposureTaskSendResultDto { Error = "Choose whose findings to send." };
        if (error is not null) return new ExposureTaskSendResultDto { Error = error };

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // These are the base references of findings whose resolved assignee has this exact kind
        // and a reference equal to who, ignoring case. An empty category keeps every category;
        // otherwise the category is matched through citext. They are sorted, one per finding row.
        var refs = (await conn.QueryAsync<string>(new CommandDefinition(
            "\r\n                select " + BaseOf("f.cref") + @"
                  from v_exposure_finding f
                  join lateral cv_exposure_assignee(f.cref::text, '') a on true
                 where a.assigneetype = @kind and a.assigneeref::citext = @who::citext
                   and (@category = '' or f.category = @category::citext)
                 order by 1",
            new { kind, who, category }, transaction: tx, cancellationToken: ct))).AsList();
        // Nothing has been sent yet, so returning without a commit loses nothing.
        if (refs.Count == 0) return new ExposureTaskSendResultDto { Error = "That person or team holds no findings here." };

        // Findings counts the references gathered above, while Count adds up the recipients across
        // all of them.
        var result = new ExposureTaskSendResultDto { Findings = refs.Count };
        // Each reference is sent at finding level with an empty subject. Every send shares the one
        // transaction, so an exception in any of them commits none.
        foreach (string cref in refs)
        {
            Count(result, await conn.QueryAsync<ExposureTaskRecipientDto>(new CommandDefinition(SendSql,
                new { cref, subject = "", note = note ?? "", authUser },
                transaction: tx, cancellationToken: ct)));
        }

        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Builds the error-only result that SaveAsync returns for each rejected input.
    /// </summary>
    internal static ExposureAssignmentSaveResultDto Reject(string why) => new() { Error = why };
}
