/*
 * Backs the exposure screens with Dapper over Postgres. It parks a finding as excluded or
 * actioned, builds a per-category report, lists and lifts the audit entries those parks leave, and
 * reads or adjusts the per-unit value a finding is priced at. Each public method opens its own
 * connection from the factory, and the multi-statement writes run inside one transaction on that
 * connection. A family is found by stripping a trailing _Summary or _List from a cref. That same
 * regular expression recurs in the park, count, lift and value queries, so they have to change
 * together.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// The Workbench data layer behind Exposure Triage and Exposure Report. Exclusion and Action are
/// recorded per recommendation family rather than per source query, and that is a deliberate
/// product decision: Summary and List collections share the same SELECT, and pairs therefore share
/// the finding, so parking the family is what keeps their counts reconciled.
///
/// The exposure and category columns are cast textually, and the item identifier is normalised
/// to '' rather than NULL: Postgres treats NULLs as distinct for uniqueness, so a nullable key
/// would let duplicate rows in.
/// </summary>
public sealed class ExposureRepository : IExposureRepository
{
    /// <summary>
    /// Connection factory. Each call site creates, opens and disposes its own connection rather
    /// than sharing one across methods.
    /// </summary>
    private readonly PgConnectionFactory _pg;

    public ExposureRepository(PgConnectionFactory pg) => _pg = pg;

    // An item-level row keys on "cref_itemid"; a family-level row has itemid '' and keys on the
    // cref alone.
    private static string ItemId(string crefExpr) =>
        "case when @itemid = '' then " + crefExpr + "::citext else (" + crefExpr + " || '_' || @itemid)::citext end";

    // The Notes collection a surface's link names. A surface parks its rows in its own collection so
    // the Collections tile reads Exclusions and Actioned separately.
    private const string ExcludedCollectionCref = "RECOMMENDATION_Excluded";
    private const string ActionedCollectionCref = "Recommendation_Actioned";

    // Every member of the cref's Summary/List family, and the cref itself.
    private const string FamilyCrefSql = """
        select e.cref::text
        from exposure e
        where regexp_replace(e.cref::text, '_(Summary|List)$', '')
            = regexp_replace(@cref,        '_(Summary|List)$', '')
        union
        select @cref
        """;

    /// <summary>
    /// Family-level when itemId is empty. Returns the suppressionid of the audit row for the cref
    /// passed in, whether that row was newly written or already present.
    /// </summary>
    public Task<long> ExcludeAsync(string cref, string itemId, string reason, string authUser, CancellationToken ct) =>
        ParkAsync("exposure_suppression", "suppressionid", ExcludedCollectionCref, cref, itemId, reason, authUser, ct);

    /// <summary>
    /// Same park as ExcludeAsync, but written to exposure_actioned and placed in the Actioned
    /// collection; returns the actionid.
    /// </summary>
    public Task<long> ActionAsync(string cref, string itemId, string reason, string authUser, CancellationToken ct) =>
        ParkAsync("exposure_actioned", "actionid", ActionedCollectionCref, cref, itemId, reason, authUser, ct);

    /// <summary>
    /// The shared park. Records the audit row, removes the live row the finding has become, and
    /// places each source query into the Notes collection the surface's link names, all in one
    /// transaction. Moving the rows is what shrinks the finding's item count so the findings table
    /// and both charts fall together; removing the rows alone would leave the collection grid and
    /// its export showing the queries as still present. Re-running is a no-op in every step.
    /// </summary>
    private async Task<long> ParkAsync(string table, string idCol, string parkCollectionCref,
        string cref, string itemId, string reason, string authUser, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The audit insert, the delete and the collection move commit or roll back together. If
        // any of them throws, disposing the uncommitted transaction discards the earlier steps.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Family-level acts on every member query; an item-level act on the one row the user chose.
        var crefs = itemId.Length == 0
            ? (await conn.QueryAsync<string>(new CommandDefinition(FamilyCrefSql, new { cref }, tx, cancellationToken: ct))).AsList()
            : new List<string> { cref };

        // One parameter object serves all four statements. For a family park, crefs holds every
        // member plus the clicked cref: clicking X_Summary with no item gives {X_Summary, X_List}
        // when those are the family's only exposure rows. For an item park it holds only cref.
        var args = new { cref, crefs = crefs.ToArray(), itemId, reason, user = authUser, parkCref = parkCollectionCref };

        // Writes one audit row per cref, taking its savings from the live row before the delete
        // below removes it; with no live row the subquery yields null. ItemId builds the row key:
        // cref ABC with itemid 42 gives ABC_42, and with itemid '' just ABC. On conflict the first
        // reason and user are kept, so a repeat park leaves the audit unchanged.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            insert into {table} (cref, itemid, reason, auth_user, savings)
            select f.c, @itemid, @reason, @user,
                   (select r.savings from recommendations r
                     where r.cref = f.c and r.itemid = {ItemId("f.c")})
            from unnest(@crefs::citext[]) f(c)
            on conflict (cref, itemid) do nothing
            """, args, tx, cancellationToken: ct));

        // Removes the live rows keyed the same way, which takes the finding off the report. The
        // statement that follows first deletes those keys from every other collection of the park
        // collection's class. It then inserts each key into the park collection unless it is
        // already there. Its delete sits in a data-modifying CTE, which Postgres runs even though
        // nothing reads its result.
        await conn.ExecuteAsync(new CommandDefinition(
            "delete from recommendations r where r.cref = any(@crefs::citext[]) and r.itemid = " + ItemId("r.cref"),
            args, tx, cancellationToken: ct));

        // Every copy out of every other collection first, then the park, so a query that is parked a
        // second time lands where the link now points instead of staying wherever it was first sent.
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            with park as (
                    select collectionid, collectionclassid
                    from a_collection where cref = @parkCref limit 1),
                 ids as (
                    select {ItemId("f.c")} as itemid
                    from unnest(@crefs::citext[]) f(c)),
                 gone as (
                    delete from a_collectionitem ci
                    using a_collection c, park
                    where ci.collectionid = c.collectionid
                      and c.collectionclassid = park.collectionclassid
                      and c.collectionid <> park.collectionid
                      and ci.itemid in (select itemid from ids)
                    returning 1)
            insert into a_collectionitem (itemid, collectionid)
            select i.itemid, park.collectionid
            from ids i, park
            where not exists (
                select 1 from a_collectionitem x
                where x.collectionid = park.collectionid and x.itemid = i.itemid)
            """, args, tx, cancellationToken: ct));

        // Reads back by the clicked cref, which is always in crefs, and by the raw itemId. A
        // repeat park therefore returns the id first recorded instead of a new one.
        var id = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
            $"select {idCol} from {table} where cref = @cref and itemid = @itemid", args, tx, cancellationToken: ct));

        // Nothing from this park is visible to other connections until here.
        await tx.CommitAsync(ct);
        return id;
    }

    /// <summary>
    /// Reads one category's findings from the finding view and counts the exclusions touching that
    /// category. It then folds both, with the site reference, into the report header figures.
    /// </summary>
    public async Task<ExposureReportDto> GetReportAsync(string category, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Category is compared as text. Null savings sort as zero, and ties fall back to priority
        // as stored, ascending. The coalesces give items, subjects and both flags concrete values,
        // so the DTO receives false or 0 rather than null.
        const string sql = @"
                select f.cref::text                      as cref,
                       f.category::text                  as category,
                       f.type::text                      as type,
                       f.subtype::text                   as subtype,
                       f.finding::text                   as finding,
                       f.recommendation::text            as recommendation,
                       f.priority::text                  as priority,
                       f.savings                         as savings,
                       f.stated_savings                  as statedSavings,
                       coalesce(f.informational, false)  as informational,
                       coalesce(f.actively_exploited, false) as activelyExploited,
                       coalesce(f.items, 0)              as items,
                       coalesce(f.subjects, 0)           as subjects,
                       f.items_label                     as itemsLabel,
                       f.subject_noun                    as subjectNoun,
                       f.item_noun                       as itemNoun,
                       f.dateadded                       as dateAdded
                  from v_exposure_finding f
                 where f.category::text = @category
                 order by coalesce(f.savings, 0) desc, f.priority asc";

        var findings = (await conn.QueryAsync<ExposureReportFindingDto>(
            new CommandDefinition(sql, new { category }, cancellationToken: ct))).AsList();

        // Counted per family: a family-level exclusion once, an item-level one once per item.
        const string excludedSql = @"
                select count(*) from (
                    select case when coalesce(s.itemid::text, '') = ''
                                then regexp_replace(s.cref::text, '_(Summary|List)$', '')
                                else regexp_replace(s.cref::text, '_(Summary|List)$', '') || '|' || s.itemid::text
                           end as grp
                      from exposure_suppression s
                      join exposure e
                        on regexp_replace(e.cref::text, '_(Summary|List)$', '')
                         = regexp_replace(s.cref::text, '_(Summary|List)$', '')
                     where e.category::text = @category
                     group by 1) fam";

        // Grouping collapses the rows that the family join multiplies. A family-level exclusion
        // recorded on both X_Summary and X_List maps to X and counts once, while item 42 under
        // either counts once as X|42. An exclusion whose family has no exposure row in this
        // category drops out at the join.
        var excluded = await conn.ExecuteScalarAsync<int>(
            new CommandDefinition(excludedSql, new { category }, cancellationToken: ct));

        // Site-wide property read with no parameters. Dapper yields null when no row matches, and
        // the report carries that null through.
        var siteReference = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(
                "select propertyvalue::text from systemglobalproperties where propertyname::text = 'SiteReference' limit 1",
                cancellationToken: ct));

        // Header figures come from the findings already loaded. Informational findings add nothing
        // to TotalSavings, and null savings add 0. CriticalCount counts priorities whose text
        // starts with 1- under ordinal comparison; a null priority is treated as empty and so is
        // not matched.
        return new ExposureReportDto
        {
            Category = category,
            Title = $"{category} Exposure",
            GeneratedUtc = DateTime.UtcNow,
            SiteReference = siteReference,
            TotalSavings = findings.Where(f => !f.Informational).Sum(f => f.Savings ?? 0),
            FindingCount = findings.Count,
            CriticalCount = findings.Count(f => (f.Priority ?? "").StartsWith("1-", StringComparison.Ordinal)),
            ExcludedCount = excluded,
            Findings = findings,
        };
    }

    /// <summary>
    /// Audit entries, newest id first.
    /// </summary>
    public Task<IReadOnlyList<ExposureEntryDto>> GetSuppressionsAsync(CancellationToken ct)
        => QueryEntriesAsync("exposure_suppression", "suppressionid", ct);

    public Task<IReadOnlyList<ExposureEntryDto>> GetActionsAsync(CancellationToken ct)
        => QueryEntriesAsync("exposure_actioned", "actionid", ct);

    /// <summary>
    /// Table and id column are spliced into the SQL text rather than bound, and both callers pass
    /// fixed pairs. The id column is aliased to id so both audit tables map onto the same DTO.
    /// </summary>
    private async Task<IReadOnlyList<ExposureEntryDto>> QueryEntriesAsync(string table, string idCol, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<ExposureEntryDto>(new CommandDefinition(
            $"""
            select {idCol} as id, cref::text as cref, itemid::text as itemId,
                   reason::text as reason, auth_user::text as authUser, dateadded as dateAdded
            from {table} order by {idCol} desc
            """, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>
    /// Lifts an exclusion by its suppressionid; an unknown id leaves the subquery empty and deletes
    /// nothing.
    /// </summary>
    public Task UnsuppressAsync(long id, CancellationToken ct) =>
        DeleteByIdAsync("exposure_suppression", "suppressionid", id, ct);

    public Task UnactionAsync(long id, CancellationToken ct) =>
        DeleteByIdAsync("exposure_actioned", "actionid", id, ct);

    // An item-level id is a single row; a family-level id is a click-time snapshot of the member
    // queries, and lifting it removes every copy rather than the one member named.
    private async Task DeleteByIdAsync(string table, string idCol, long id, CancellationToken ct)
    {
        // The subquery resolves the chosen row's cref and itemid. With itemid '', every
        // family-level row whose cref shares the base goes, so an id for (X_Summary, '') also
        // removes (X_List, '') and (X, ''). Otherwise only rows with that exact cref and itemid
        // go. Only audit rows are deleted here; the live rows and collection items that ParkAsync
        // moved are not touched by this method.
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition(
            $"""
            delete from {table} p
            using (select cref, itemid from {table} where {idCol} = @id) t
            where p.itemid = t.itemid
              and case when t.itemid = ''
                       then regexp_replace(p.cref::text, '_(Summary|List)$', '')
                          = regexp_replace(t.cref::text, '_(Summary|List)$', '')
                       else p.cref = t.cref end
            """, new { id }, cancellationToken: ct));
    }

    /// <summary>
    /// Builds the single-cref value query in two shapes. Without the override table and
    /// justification column, it selects typed placeholders under the same aliases, so both shapes
    /// map onto ExposureValueDto. Value is the override when one exists, else the shipped
    /// itemvalue, which is also returned as DefaultValue. Instances reads the live row whose itemid
    /// equals its cref, which is the key ItemId produces for an empty item. It takes items, then
    /// count, then 0.
    /// </summary>
    private static string ValueSelectSql(bool overrideReady) =>
        "select " +
        (overrideReady
            ? @"coalesce(o.itemvalue::double precision, e.itemvalue::double precision) as Value,
                   e.justification::text as Justification,
                   (o.cref is not null) as Overridden,
                   o.auth_user::text as OverriddenBy,
                   o.updated as OverriddenOn,"
            : @"e.itemvalue::double precision as Value,
                   null::text as Justification,
                   false as Overridden,
                   null::text as OverriddenBy,
                   null::timestamp as OverriddenOn,") +
        @"
                   e.cref::text as Cref,
                   coalesce(e.name::text, e.cref::text) as Name,
                   e.category::text as Category,
                   e.itemvalue::double precision as DefaultValue,
                   -- Adjustable unless the sweep observed the family's query pricing items itself
                   -- (json.valuefromitems on any live row). With no live row there is no [i] to
                   -- click, so the fallback (does the SQL name an itemvalue column) only matters
                   -- for a direct API call.
                   not coalesce(
                       (select bool_or(coalesce((nullif(r.json, '')::jsonb ->> 'valuefromitems')::boolean, false))
                          from recommendations r
                         where regexp_replace(r.cref::text, '_(Summary|List)$', '')
                             = regexp_replace(e.cref::text, '_(Summary|List)$', '')),
                       exists (
                           select 1 from exposure f
                           where regexp_replace(f.cref::text, '_(Summary|List)$', '')
                               = regexp_replace(e.cref::text, '_(Summary|List)$', '')
                             and coalesce(f.sql_list::text ~* '\mitemvalue\M', false)
                             and f.sql_list::text !~* 'null::double precision\s+as\s+itemvalue')) as Editable,
                   coalesce((select coalesce((nullif(r.json, '')::jsonb ->> 'items')::bigint,
                                             (nullif(r.json, '')::jsonb ->> 'count')::bigint)
                             from recommendations r
                             where r.cref = e.cref and r.itemid = r.cref), 0) as Instances
            from exposure e
            " + (overrideReady ? "left join exposure_value_override o on o.cref = e.cref" : "") +
        @"
            where e.cref = @cref::citext";

    /// <summary>
    /// True only when the override table exists in the public schema and exposure has a
    /// justification column. ValueSelectSql(true) reads both, so callers choose that shape only
    /// after this check.
    /// </summary>
    private const string ValueSchemaReadySql = """
        select to_regclass('public.exposure_value_override') is not null
           and exists (select 1 from information_schema.columns
                       where table_name = 'exposure' and column_name = 'justification')
        """;

    private const string ValueSchemaMissingNote =
        "This install's database predates value adjustment: the justification and the adjustable value arrive with a fresh data folder. The shipped value is shown.";

    private static Task<bool> ValueSchemaReadyAsync(NpgsqlConnection conn, CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(ValueSchemaReadySql, cancellationToken: ct));

    /// <summary>
    /// Returns null for an unknown cref. On the old schema the row is still returned, but it is
    /// forced read-only and carries the note, since its placeholder columns cannot represent an
    /// override.
    /// </summary>
    private static async Task<ExposureValueDto?> ReadValueAsync(NpgsqlConnection conn, bool ready,
        string cref, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<ExposureValueDto>(
            new CommandDefinition(ValueSelectSql(ready), new { cref }, cancellationToken: ct));

        if (row is not null && !ready)
        {
            row.Editable = false;
            row.Note = ValueSchemaMissingNote;
        }
        return row;
    }

    /// <summary>
    /// Checks the schema first on the same connection, so the matching query shape is chosen.
    /// </summary>
    public async Task<ExposureValueDto?> GetValueAsync(string cref, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        return await ReadValueAsync(conn, await ValueSchemaReadyAsync(conn, ct), cref, ct);
    }

    public async Task<ExposureValueDto?> SetValueAsync(string cref, decimal value, string? authUser, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // Rejected before any transaction opens, because the upsert and refresh below need the
        // override table.
        if (!await ValueSchemaReadyAsync(conn, ct))
            throw new InvalidOperationException(ValueSchemaMissingNote);

        await using var tx = await conn.BeginTransactionAsync(ct);

        var current = await conn.QuerySingleOrDefaultAsync<ExposureValueDto>(
            new CommandDefinition(ValueSelectSql(true), new { cref }, transaction: tx, cancellationToken: ct));
        // Unknown cref: nothing has been written, and disposing the uncommitted transaction ends
        // it.
        if (current is null) return null;

        // Editability is judged on the clicked cref alone, but the override below is written for
        // every family member. Setting X_Summary, for example, also sets X_List.
        if (!current.Editable)
            throw new InvalidOperationException(cref + " prices each item from its own query; its definition rate is not adjustable.");

        // The whole family moves together.
        var crefs = (await conn.QueryAsync<string>(
            new CommandDefinition(FamilyCrefSql, new { cref }, transaction: tx, cancellationToken: ct))).ToArray();

        // Upserts one override per family cref. A missing row is created; an existing one has its
        // value, user and time replaced.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            insert into exposure_value_override (cref, itemvalue, auth_user, updated)
            select f.c, @value, @user, now()
            from unnest(@crefs::citext[]) f(c)
            on conflict (cref) do update
            set itemvalue = excluded.itemvalue, auth_user = excluded.auth_user, updated = excluded.updated
            """, new { crefs, value, user = authUser }, tx, cancellationToken: ct));

        // In the same transaction, so the caller never reads the old total back.
        await RefreshLiveRowsAsync(conn, tx, crefs, ct);

        await tx.CommitAsync(ct);
        // The commit must come first, because GetValueAsync opens another connection that would
        // not see uncommitted writes.
        return await GetValueAsync(cref, ct);
    }

    /// <summary>
    /// Removes the family's overrides, reverting each member to its shipped rate, then reprices the
    /// live rows. No existence or editability check is made. For an unknown cref, the family query
    /// returns just that cref, the delete matches nothing, and the final read returns null.
    /// </summary>
    public async Task<ExposureValueDto?> ClearValueAsync(string cref, CancellationToken ct)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        if (!await ValueSchemaReadyAsync(conn, ct))
            throw new InvalidOperationException(ValueSchemaMissingNote);

        await using var tx = await conn.BeginTransactionAsync(ct);

        var crefs = (await conn.QueryAsync<string>(
            new CommandDefinition(FamilyCrefSql, new { cref }, transaction: tx, cancellationToken: ct))).ToArray();

        await conn.ExecuteAsync(new CommandDefinition(
            "delete from exposure_value_override where cref = any(@crefs::citext[])",
            new { crefs }, tx, cancellationToken: ct));

        // Sets each live row's savings to items (else count, else 0) times the current rate,
        // rounded to two places; 12 items at 150 gives 1800.00. It also rewrites the value and
        // total spans in the html. Those html figures are formatted without cents, so a total of
        // 1800.50 shows as $1,801.
        await RefreshLiveRowsAsync(conn, tx, crefs, ct);

        await tx.CommitAsync(ct);
        return await GetValueAsync(cref, ct);
    }

    /// <summary>
    /// Recomputes each live row's savings from the family's current rate and rewrites the value and
    /// total figures in the recommendation's html, marking the value as adjusted while an override
    /// is in place.
    /// </summary>
    private static Task RefreshLiveRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string[] crefs, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            """
            with rate as (
                select e.cref, coalesce(o.itemvalue, e.itemvalue::numeric) as v, (o.cref is not null) as overridden
                from exposure e
                left join exposure_value_override o on o.cref = e.cref
                where e.cref = any(@crefs::citext[])),
            calc as (
                select r.recommendationid,
                       nullif(r.json, '')::jsonb as j,
                       rate.v,
                       rate.overridden,
                       round(coalesce((nullif(r.json, '')::jsonb ->> 'items')::numeric,
                                      (nullif(r.json, '')::jsonb ->> 'count')::numeric, 0) * coalesce(rate.v, 0), 2) as total
                from recommendations r
                join rate on rate.cref = r.cref),
            fmt as (
                select c.*,
                       '$' || to_char(coalesce(c.v, 0), 'FM999,999,999,999,990') as vhtml,
                       '$' || to_char(c.total, 'FM999,999,999,999,990') as thtml,
                       case when c.overridden
                            then '<span style="font-weight:400;font-size:11px;color:var(--cv-text-muted,#718096)"> adjusted</span>'
                            else '' end as adj
                from calc c)
            update recommendations r
            set savings = f.total::double precision,
                json = (f.j || jsonb_build_object('itemvalue', f.v, 'savings', f.total, 'overridden', f.overridden))::text,
                recommendation = regexp_replace(
                    regexp_replace(r.recommendation::text,
                        '(<span data-cv-figure="value"[^>]*>)[^<]*(</span>)(<span style="[^"]*"> adjusted</span>)?',
                        '\1' || f.vhtml || '\2' || f.adj),
                    '(<span data-cv-figure="total"[^>]*>)[^<]*(</span>)',
                    '\1' || f.thtml || '\2')
            from fmt f
            where f.recommendationid = r.recommendationid
            """, new { crefs }, tx, cancellationToken: ct));
}
