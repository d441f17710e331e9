/*
 * Calls repositories and the view renderer straight from the service container of one web API
 * host, shared by every test in the class. Each test seeds its rows with SQL and tags its names
 * with the suffix U so they cannot meet other rows. It then calls the repository and checks both
 * the returned objects and the stored rows. Together the tests pin the repositories' rules on
 * letter case, trimming, duplicates and refused input. Refused input raises ArgumentException or
 * InvalidOperationException, or returns an Error message.
 */
using System.IO.Compression;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Tests.Support;

namespace Tests;

/// <summary>The repositories that nothing calls, and ViewRenderer, resolved from the started web API.</summary>
public class ReposTests : IClassFixture<ApiHost>
{
    private readonly ApiHost _api;
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own 8-character suffix
    /// while all of them share the host.
    /// </summary>
    private readonly string U = Guid.NewGuid().ToString("N")[..8];
    private static readonly CancellationToken Ct = CancellationToken.None;

    public ReposTests(ApiHost api) => _api = api;

    /// <summary>
    /// Each call opens a new scope, so two calls in one test get separate scoped services.
    /// </summary>
    private T Repo<T>() where T : notnull => _api.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    private static Task<int> IdAsync(string sql, params (string, object?)[] args) => Db.ScalarAsync<int>(sql, args);

    [Fact]
    public async Task Exposures_park_report_list_lift_and_reprice()
    {
        // a has a Summary and a List exposure worth 10 each, and b is a second finding in the same
        // category.
        var a = $"RT{U}_A_Summary"; var b = $"RT{U}_B_Summary"; var cat = $"Cat{U}";
        await Db.ExecAsync("""
            INSERT INTO exposure (cref, category, "type", subtype, itemvalue, sql_list) VALUES
                (@a, @cat, 'Accounts', 'Stale Summary', 10, 'select 10 as itemvalue'), (@a2, @cat, 'Accounts', 'Stale List', 10, null),
                (@b, @cat, 'Devices', 'Old Summary', 5, null);
            INSERT INTO recommendations (cref, itemid, savings, json, recommendation) VALUES
                (@a, @a, 30, '{"items":3}', '<span data-cv-figure="value">$10</span> <span data-cv-figure="total">$30</span>'),
                (@a, @a || '_x1', 10, null, null), (@a, @a || '_x2', 10, null, null),
                (@b, @b, 10, '{"items":2}', null), (@b, @b || '_y1', 5, '{"valuefromitems":true}', null);
            INSERT INTO a_collection (collectionclassid, cref, name)
                SELECT -9, c, c FROM unnest(array['RECOMMENDATION_Excluded', 'Recommendation_Actioned']) c
                WHERE NOT EXISTS (SELECT 1 FROM a_collection WHERE cref = c);
            """, ("a", a), ("a2", $"RT{U}_A_List"), ("b", b), ("cat", cat));
        var repo = Repo<IExposureRepository>();

        var report = await repo.GetReportAsync(cat, Ct);
        // Two findings, and 40 is 30 + 10: the savings on the two rows whose itemid equals their
        // cref.
        Assert.Equal((2, 40d), (report.FindingCount, report.TotalSavings));

        // Excluding item x1 of a removes recommendation a_x1 and files it in the
        // RECOMMENDATION_Excluded collection. Actioning b with an empty item removes b's own row.
        var excluded = await repo.ExcludeAsync(a, "x1", "known", "tester", Ct);
        var actioned = await repo.ActionAsync(b, "", "fixed", "tester", Ct);
        // Excluding the same item again returns the first entry's id rather than a new one.
        Assert.Equal(excluded, await repo.ExcludeAsync(a, "x1", "again", "tester", Ct));
        Assert.Equal(0, await IdAsync("SELECT count(*)::int FROM recommendations WHERE itemid IN (@x, @b)", ("x", a + "_x1"), ("b", b)));
        Assert.Equal(1, await IdAsync("""
            SELECT count(*)::int FROM v_collectionitem WHERE cref = 'RECOMMENDATION_Excluded' AND itemid = @x
            """, ("x", a + "_x1")));
        Assert.Contains(await repo.GetSuppressionsAsync(Ct), e => e.Id == excluded && e.Cref == a && e.ItemId == "x1");
        Assert.Contains(await repo.GetActionsAsync(Ct), e => e.Id == actioned && e.Cref == b && e.ItemId == "");
        report = await repo.GetReportAsync(cat, Ct);
        // After both, one finding is still counted and one is reported excluded.
        Assert.Equal((1, 1), (report.FindingCount, report.ExcludedCount));

        var set = await repo.SetValueAsync(a, 12.5m, "tester", Ct);
        // Setting 12.5 reports 3 instances and marks the value as overridden. a's row is repriced
        // to 37.5, which is 12.5 × 3.
        Assert.Equal((12.5, true, 3L), (set!.Value, set.Overridden, set.Instances));
        Assert.Equal(37.5, await Db.ScalarAsync<double>("SELECT savings FROM recommendations WHERE itemid = @a", ("a", a)));
        // The value set on the Summary cref is read back through the List cref of the same
        // finding.
        Assert.Equal(12.5, (await repo.GetValueAsync($"RT{U}_A_List", Ct))!.Value);
        var cleared = await repo.ClearValueAsync(a, Ct);
        // Clearing the value brings back the exposure's own itemvalue of 10, no longer overridden.
        Assert.Equal((10d, false), (cleared!.Value, cleared.Overridden));
        // One of b's rows carries valuefromitems true in its json, and setting a value on b
        // throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.SetValueAsync(b, 9m, "tester", Ct));

        await repo.UnsuppressAsync(excluded, Ct);
        await repo.UnactionAsync(actioned, Ct);
        // Unsuppressing and unactioning drop the entries from their lists.
        Assert.DoesNotContain(await repo.GetSuppressionsAsync(Ct), e => e.Id == excluded);
        Assert.DoesNotContain(await repo.GetActionsAsync(Ct), e => e.Id == actioned);
    }

    [Fact]
    public async Task Exposure_assignments_resolve_save_send_and_delete()
    {
        // f1 has a summary row and two device subjects, and f2 has one summary row. ua and ub are
        // users, and the team collection holds both of them.
        string f1 = $"EA{U}_F1", f2 = $"EA{U}_F2", ua = $"ua{U}", ub = $"ub{U}", cat = $"Cat{U}";
        var team = await IdAsync("""
            INSERT INTO exposure (cref, category, "type", subtype) VALUES (@f1 || '_Summary', @cat, 'Accounts', 'Stale Summary'),
                (@f2 || '_Summary', @cat, 'Devices', 'Old Summary');
            INSERT INTO recommendations (cref, itemid, savings) VALUES (@f1 || '_Summary', @f1 || '_Summary', 20),
                (@f1 || '_Summary', @f1 || '_Summary_dev1', 5), (@f1 || '_Summary', @f1 || '_Summary_dev2', 9),
                (@f2 || '_Summary', @f2 || '_Summary', 7);
            INSERT INTO "user" (userid, username) VALUES (@ua, 'Ann ' || @ua), (@ub, 'Bob ' || @ub);
            WITH t AS (INSERT INTO a_collection (collectionclassid, cref, name) VALUES (-2326, 'TEAM_' || @f1, 'Team ' || @f1) RETURNING collectionid),
                 m AS (INSERT INTO a_collectionitem (collectionid, itemid) SELECT collectionid, u FROM t, unnest(array[@ua, @ub]) u)
            SELECT collectionid FROM t
            """, ("f1", f1), ("f2", f2), ("ua", ua), ("ub", ub), ("cat", cat));
        var repo = Repo<IExposureAssignmentRepository>();

        // The finding rule is saved against the List cref with an upper-case user ref. The
        // overview later shows it on f1 with ua in lower case.
        var rule = await repo.SaveAsync(new() { Level = "finding", Cref = f1 + "_List", AssigneeType = "user", AssigneeRef = ua.ToUpper() }, "tester", Ct);
        Assert.Null(rule.Error);
        Assert.Null((await repo.SaveAsync(new() { Level = "subject", Cref = f1, Subject = "dev2", AssigneeType = "team", AssigneeRef = team.ToString() }, "tester", Ct)).Error);
        // An area rule matches by category and type, here "devices" against the stored "Devices".
        Assert.Null((await repo.SaveAsync(new() { Level = "area", Category = cat, Type = "devices", AssigneeType = "user", AssigneeRef = ub }, "tester", Ct)).Error);
        // A team ref of x comes back with Error set instead of being thrown.
        Assert.NotNull((await repo.SaveAsync(new() { Level = "finding", Cref = f1, AssigneeType = "team", AssigneeRef = "x" }, "tester", Ct)).Error);

        var overview = await repo.GetOverviewAsync(Ct);
        // f1 resolves to its finding rule. f2 has no finding rule and falls to the area rule,
        // whose assignee is named Bob.
        Assert.Equal(("finding", ua), overview.Findings.Where(f => f.Cref == f1).Select(f => (f.Level, f.AssigneeRef)).Single());
        Assert.Equal(("area", "Bob " + ub), overview.Findings.Where(f => f.Cref == f2).Select(f => (f.Level, f.AssigneeName)).Single());
        Assert.Equal(3, overview.Rules.Count(r => r.Cref == f1 || r.Category == cat));
        Assert.Contains(overview.Teams, t => t.Id == team && t.Members == 2);
        // dev2 takes its subject rule for the team, and dev1 falls back to the finding rule's
        // user.
        Assert.Equal(new[] { ("dev2", "team"), ("dev1", "user") },
            (await repo.GetSubjectsAsync(f1, Ct)).Select(s => (s.Subject, s.AssigneeType)));
        var target = await repo.GetTargetAsync(f1, "dev2", Ct);
        Assert.Equal(("subject", "Team " + f1), (target.Level, target.AssigneeName));
        // Resolved rows carry the cref in lower case.
        Assert.Contains(await repo.GetResolvedAsync(Ct), r => r.Cref == f2.ToLower() && r.Level == "area");

        // The first send makes one task, for ua. Sending again finds that task already open.
        // Sending for subject dev2 reaches both team members, which gives 2.
        var sent = await repo.SendAsync(new() { Cref = f1 }, "tester", Ct);
        Assert.Equal((1, ua), (sent.Sent, sent.Recipients.Single().UserId));
        Assert.Equal(1, (await repo.SendAsync(new() { Cref = f1 }, "tester", Ct)).AlreadyOpen);
        Assert.Equal(2, (await repo.SendAsync(new() { Cref = f1, Subject = "dev2" }, "tester", Ct)).Sent);
        // After these sends the overview counts one open task for f1.
        Assert.Equal(1, (await repo.GetOverviewAsync(Ct)).Findings.Single(f => f.Cref == f1).TaskOpen);
        // A blank cref and an unknown cref both come back as the error messages asserted, not as
        // exceptions.
        Assert.Equal("Choose the finding to send a task for.", (await repo.SendAsync(new() { Cref = " " }, "tester", Ct)).Error);
        Assert.Equal("There is no exposure with that reference.", (await repo.SendAsync(new() { Cref = f1 + "x" }, "tester", Ct)).Error);
        // Sending for holder ub within cat covers the one finding ub holds, f2, and sends one
        // task.
        var holder = await repo.SendForHolderAsync(new() { AssigneeType = "user", AssigneeRef = ub, Category = cat }, "tester", Ct);
        Assert.Equal((1, 1), (holder.Findings, holder.Sent));

        // Delete returns true once, then false for the same id.
        Assert.True(await repo.DeleteAsync(rule.AssignmentId, Ct));
        Assert.False(await repo.DeleteAsync(rule.AssignmentId, Ct));
        // The finding rule is gone, so a finding-level send for f1 reports it unassigned even
        // though a subject rule remains.
        Assert.Equal("This is not assigned to anyone. Assign it first.", (await repo.SendAsync(new() { Cref = f1 }, "tester", Ct)).Error);
    }

    [Fact]
    public async Task Team_assignments_save_and_teams_load_where_the_negative_sign_is_not_a_hyphen()
    {
        var f = $"EAC{U}";
        var team = await IdAsync("""
            INSERT INTO exposure (cref, category, "type", subtype) VALUES (@f || '_Summary', 'Cat', 'Accounts', 'Stale Summary');
            INSERT INTO a_collection (collectionclassid, cref, name) VALUES (-2326, 'TEAM_' || @f, 'Team ' || @f) RETURNING collectionid
            """, ("f", f));
        var repo = Repo<IExposureAssignmentRepository>();
        // sv-SE's NumberFormatInfo.NegativeSign is U+2212 rather than '-', so id text must not
        // pass through the current culture. The setting flows into the awaited calls below.
        System.Globalization.CultureInfo.CurrentCulture = new("sv-SE");

        Assert.Null((await repo.SaveAsync(new() { Level = "finding", Cref = f, AssigneeType = "team", AssigneeRef = team.ToString() }, "tester", Ct)).Error);
        Assert.Contains((await repo.GetOverviewAsync(Ct)).Teams, t => t.Id == team);
    }

    [Fact]
    public async Task Flagged_risks_raise_read_close_and_refresh_the_group()
    {
        string ta = $"Flagged_Risk_{U}A", tb = $"Flagged_Risk_{U}B";
        // ta has subtype 'Flagged Unsupported' and a padded description, while tb has neither. The
        // app group holds two applications with risks 3 and 7. The final SELECT returns the
        // group's id.
        var group = await IdAsync("""
            INSERT INTO exposure (cref, subtype, description, "order", active) VALUES (@ta, 'Flagged Unsupported', ' Out of support. ', 1, true),
                (@tb, null, null, null, true);
            INSERT INTO sys_event (eventtype, setref) VALUES ('Scheduled Exposure', 'cref:' || @ta);
            INSERT INTO appgroup (appgroupid, appgroupname) SELECT coalesce(max(appgroupid), 0) + 1, @ta FROM appgroup;
            INSERT INTO application (applicationid, appgroupid, risk)
                SELECT @ta || n, (SELECT max(appgroupid) FROM appgroup), n FROM unnest(array[3, 7]) n;
            SELECT max(appgroupid) FROM appgroup
            """, ("ta", ta), ("tb", tb));
        var repo = Repo<IFlaggedRiskRepository>();
        var rec = group.ToString();

        var types = (await repo.GetTypesAsync(Ct)).Where(t => t.Type.Contains(U)).ToList();
        // The label drops the 'Flagged ' prefix and the description is trimmed. tb, with nulls,
        // falls back to its type as the label and to an empty description.
        Assert.Equal(new[] { (ta, "Unsupported", "Out of support."), (tb, tb, "") }, types.Select(t => (t.Type, t.Label, t.Description)));
        Assert.True(await repo.AppGroupExistsAsync(rec, Ct));
        Assert.NotNull(await repo.GetFindEventIdAsync(ta, Ct));

        // A raise by DOMAIN\tester is stored as tester, without the domain.
        var first = await repo.RaiseAsync("appgroup", rec, ta, "no vendor", "DOMAIN\\tester", Ct);
        await repo.RaiseAsync("appgroup", rec, tb, null, "tester", Ct);
        Assert.Equal(("Unsupported", "tester", "open"), (first.Label, first.RaisedBy, first.Status));
        Assert.Equal(2, (await repo.GetAsync("appgroup", rec, Ct)).Count);

        // Closing the risk under another record's id returns null.
        Assert.Null(await repo.CloseAsync("appgroup", rec + "0", first.Id, "closer", null, Ct));
        var closed = await repo.CloseAsync("appgroup", rec, first.Id, "closer", "vendor found", Ct);
        Assert.Equal(("closed", "closer", "vendor found"), (closed!.Status, closed.ClosedBy, closed.CloseNote));
        // The refresh sets the group's risk to 7, the higher of its applications' 3 and 7.
        Assert.Equal($"App group {group}: risk 7 from 2 application(s)", await repo.RefreshAppGroupRiskAsync(group, Ct));
        Assert.Equal(7, await IdAsync("SELECT risk FROM appgroup WHERE appgroupid = @g", ("g", group)));
    }

    [Fact]
    public async Task M365_licensing_names_are_replaced_and_a_rename_carries_the_price()
    {
        var guid = $"g-{U}";
        await Db.ExecAsync("""
            INSERT INTO a_o365servicesfrendlynames (product_display_name, guid) VALUES ('Old ' || @u, @g);
            INSERT INTO o365_products (id, product, price, units, hide) VALUES ('p' || @u, 'Old ' || @u, '7.50', 'user', false);
            """, ("u", U), ("g", guid));
        // The 2000 rows cycle through 400 product names, each with a trailing space. Two rows are
        // added: one renames guid g-U to New U, and one has a blank guid.
        var rows = Enumerable.Range(0, 2000).Select(i => new M365LicensingRow
        {
            ProductDisplayName = $"Product {i % 400} ", StringId = $"SKU_{i % 400}", Guid = $"guid-{i % 400}", ServicePlanName = $"PLAN_{i}",
        }).Append(new M365LicensingRow { ProductDisplayName = "New " + U, Guid = guid }).Append(new M365LicensingRow { Guid = " " }).ToList();
        var repo = Repo<IM365LicensingRepository>();

        // A list of 1999 rows is refused with ArgumentException, while the full list of 2002 is
        // accepted.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.ReplaceLicensingNamesAsync(rows.Take(1999).ToList(), Ct));
        var summary = await repo.ReplaceLicensingNamesAsync(rows, Ct);
        // Stored is 2001, the 2002 rows minus the blank-guid row. The 401 products are the 400
        // cycled names plus New U.
        Assert.Equal((2001, 401, 401), (summary.Stored, summary.Skus, summary.Products));
        Assert.True(summary.Carried >= 1);
        // The old product's price follows its guid to the new name.
        Assert.Equal("7.50", await Db.ScalarAsync<string>("SELECT price FROM o365_products WHERE product = 'New ' || @u", ("u", U)));
        // Product 7 is stored five times, for i = 7, 407, 807, 1207 and 1607, with the trailing
        // space trimmed.
        Assert.Equal(5, await IdAsync("SELECT count(*)::int FROM a_o365servicesfrendlynames WHERE product_display_name = 'Product 7'"));
    }

    [Fact]
    public async Task Licences_upsert_with_a_ddmmyyyy_expiry_read_back_save_back_and_delete_by_site()
    {
        var repo = Repo<ILicenceRepository>();
        // Uses the current site's reference so the new rows appear in that site's list.
        var site = (await repo.GetCurrentSiteLicencesAsync(Ct)).SiteReference;
        await repo.UpsertLicenceAsync(new() { Site = site, Server = $"SRV{U}A", ExpiryDate = "31/12/2030", LicenceKey = "k1" }, Ct);
        await repo.UpsertLicenceAsync(new() { Site = site, Server = $"SRV{U}B", ExpiryDate = "", LicenceKey = "k2" }, Ct);

        var mine = (await repo.GetCurrentSiteLicencesAsync(Ct)).Licences.Where(l => l.Server.Contains(U)).ToList();
        // The dd/MM/yyyy expiry reads back in the same form, and an empty expiry stays empty.
        Assert.Equal(new[] { "31/12/2030", "" }, mine.Select(l => l.ExpiryDate));
        mine[0].LicenceKey = "k3";
        // Saving a read-back licence with a new key keeps its expiry.
        await repo.UpsertLicenceAsync(mine[0], Ct);
        var again = (await repo.GetCurrentSiteLicencesAsync(Ct)).Licences.Single(l => l.Server == $"SRV{U}A");
        Assert.Equal(("31/12/2030", "k3"), (again.ExpiryDate, again.LicenceKey));

        foreach (var s in new[] { "A", "B" })
            await repo.UpsertLicenceAsync(new() { Site = $"LS{U}-{s}", Server = "x", ExpiryDate = "01/02/2029" }, Ct);
        // % works as a LIKE wildcard, so both LS rows are deleted.
        Assert.Equal(2, await repo.DeleteBySitePatternAsync($"LS{U}-%", Ct));
    }

    [Fact]
    public async Task Gate_configs_version_and_the_matrix_with_every_granted_role()
    {
        string mode = $"m{U}", menu = $"menu.g{U}", page = $"pg{U}";
        // Under mode m+U, the menu gate is open to admin, the page to editor, and its child action
        // to auditor.
        await Db.ExecAsync("""
            WITH m AS (INSERT INTO a_menu (parentid, name, url, "order", active) VALUES (0, @menu, '', 1, true) RETURNING menuid)
            INSERT INTO cv_gatable (gate_key, parent_key, kind, section, label, menu_id) SELECT @menu, null, 'folder', null, 'Menu ' || @menu, menuid FROM m;
            INSERT INTO cv_gatable (gate_key, parent_key, kind, section, label) VALUES
                (@page, null, 'page', 'S' || @page, 'Page'), (@page || '.act', @page, 'action', 'S' || @page, 'Act');
            INSERT INTO cv_gate_access (gate_key, mode, role_slug) VALUES (@menu, @mode, 'admin'), (@page, @mode, 'editor'),
                (@page || '.act', @mode, 'auditor');
            """, ("menu", menu), ("page", page), ("mode", mode));
        var repo = Repo<IGateRepository>();

        var configs = (await repo.GetConfigsAsync(mode, "editor", Ct)).Where(c => c.GateKey.Contains(U)).ToDictionary(c => c.GateKey);
        // For editor the page is visible and the menu is not.
        Assert.Equal((true, false), (configs[page].VisibleToRole, configs[menu].VisibleToRole));
        var version = await repo.GetVersionAsync(Ct);

        var matrix = await repo.GetMatrixAsync(mode, Ct);
        // The matrix lists every role granted anywhere in the mode. The action sits one level
        // below its page.
        Assert.Equal(new[] { "admin", "auditor", "editor" }, matrix.Roles.Order());
        var rows = matrix.Sections.SelectMany(s => s.Rows).Where(r => r.GateKey.Contains(U)).ToDictionary(r => r.GateKey);
        Assert.Equal((true, false, 1), (rows[page].Access["editor"], rows[page].Access["admin"], rows[page + ".act"].Depth));
        Assert.True(rows[page + ".act"].Access["auditor"]);

        var saved = await repo.SaveMatrixAsync(new()
        {
            Mode = mode, Visible = [new() { GateKey = page, RoleSlug = "admin" }],
            Requires = [new() { GateKey = page, Requires = "professional", Strict = true }],
            OnDeny = [new() { GateKey = page, OnDeny = "teaser" }], Teaser = [new() { GateKey = page, TeaserText = "Upgrade" }],
        }, Ct);
        // Saving returns the new version, one above the previous, and the stored version now
        // equals it.
        Assert.Equal((version + 1, saved), (saved, await repo.GetVersionAsync(Ct)));
        // The saved Visible list replaces the mode's grants, leaving admin as the only role.
        Assert.Equal(new[] { "admin" }, (await repo.GetMatrixAsync(mode, Ct)).Roles);
        var after = (await repo.GetConfigsAsync(mode, "admin", Ct)).Single(c => c.GateKey == page);
        Assert.Equal(("professional", true, "teaser", "Upgrade", true), (after.Requires, after.Strict, after.OnDeny, after.Teaser, after.VisibleToRole));
        // A blank mode is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.SaveMatrixAsync(new() { Mode = " " }, Ct));
    }

    [Fact]
    public async Task Settings_target_os_dashboards_duplicate_and_a_new_class()
    {
        var osA = await IdAsync("""
            INSERT INTO os (buildnumber, os, "version", insupport, releasedate) VALUES ('19045', 'Windows 10', '22H2', true, '2022-10-18'),
                ('abc', 'Odd', '', true, null) RETURNING os_id
            """);
        // The insert also adds a row whose build 'abc' is not a number, and its id is read here.
        var odd = await IdAsync("SELECT max(os_id) FROM os WHERE buildnumber = 'abc'");
        var source = await IdAsync("""
            INSERT INTO brivelin_dashboard ("type", title, reference, requestdata, "role", json) VALUES ('Std', 'Src ' || @u, 'D' || @u, 'rd', 'user', '');
            INSERT INTO a_collectionclass (name, defaultcollectiontype) VALUES ('Devices ' || @u, 'Device');
            SELECT brivelin_dashboardid FROM brivelin_dashboard WHERE reference = 'D' || @u
            """, ("u", U));
        var folder = await IdAsync("INSERT INTO a_menu (parentid, name, url, \"order\", active) VALUES (0, 'F', '', 1, true) RETURNING menuid");
        var repo = Repo<ISettingsRepository>();

        // Build 19045 is offered as a number and is not marked Future.
        Assert.Contains((await repo.GetTargetOsAsync(Ct)).Choices, c => c.Id == osA && c.Build == 19045 && !c.Future);
        await repo.SetTargetOsAsync(osA, Ct);
        var chosen = await repo.GetTargetOsAsync(Ct);
        Assert.Equal((osA, true), (chosen.TargetOsId, chosen.Chosen));
        // The 'abc' row cannot be chosen as the target.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.SetTargetOsAsync(odd, Ct));
        await repo.SetTargetOsAsync(null, Ct);
        var cleared = await repo.GetTargetOsAsync(Ct);
        // Clearing the choice falls back to DefaultOsId, with Chosen false.
        Assert.Equal((false, cleared.DefaultOsId), (cleared.Chosen, cleared.TargetOsId));

        Assert.Contains(await repo.GetDashboardsAsync(Ct), d => d.Id == source && d.Reference == "D" + U);
        // The copy's title is trimmed and it keeps the source's type. It also gets a menu entry
        // under folder, with url /dashboard/ followed by its reference.
        var copy = await repo.DuplicateDashboardAsync(source, new() { Title = " Copy ", Reference = "C" + U, MenuParentId = folder }, Ct);
        Assert.Equal($"/dashboard/C{U}", await Db.ScalarAsync<string>("SELECT url FROM a_menu WHERE menuid = @m", ("m", copy!.MenuId)));
        Assert.Contains(await repo.GetDashboardsAsync(Ct), d => d.Id == copy.Id && d.Title == "Copy" && d.Type == "Std");
        // A reference that differs from the copy's only in case is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.DuplicateDashboardAsync(source, new() { Title = "X", Reference = "c" + U }, Ct));

        var cls = await repo.CreateClassAsync(new() { Name = $"New Class {U}", Type = "device" }, Ct);
        // The class ref is the name upper-cased, with spaces turned into underscores.
        Assert.Equal($"NEW_CLASS_{U.ToUpper()}", cls.ClassRef);
        // A name that differs only in case from an existing class is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => repo.CreateClassAsync(new() { Name = $"new class {U}", Type = "Device" }, Ct));
    }

    [Fact]
    public async Task Msrc_documents_replaced_from_a_package_and_one_by_one_then_read_and_indexed()
    {
        string d1 = $"M{U}-1", d2 = $"M{U}-2";
        var gz = Path.Combine(Path.GetTempPath(), $"msrc-{U}.csv.gz");
        // The package holds three rows: two for d1 with a release time, and one for d2 whose
        // release field is empty.
        await using (var w = new StreamWriter(new GZipStream(File.Create(gz), CompressionLevel.Fastest)))
            await w.WriteAsync($"cve_id,document_id,product_id,fixed_revision,document_release\nCVE-1,{d1},p1,100,2026-01-13T00:00:00Z\nCVE-2,{d1},p1,101,2026-01-13T00:00:00Z\nCVE-1,{d2},p2,5,\n");
        // The column list spells CVE_ID in capitals, against the file's lower-case header.
        var cols = new[] { "CVE_ID", "document_id", "product_id", "fixed_revision", "document_release" };
        var repo = Repo<IMsrcRepository>();

        // Declaring 4 rows against a file of 3 throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ReplaceDocumentsFromPackageAsync(gz, cols, 4, [d1, d2], Ct));
        // With 3 declared, all rows load, and d2 given in lower case still matches.
        Assert.Equal(3, await repo.ReplaceDocumentsFromPackageAsync(gz, cols, 3, [d1, d2.ToLower()], Ct));
        var stored = await repo.GetStoredDocumentsAsync(Ct);
        // d1 keeps its release as UTC, and d2, with an empty field, has null.
        Assert.Equal((new DateTime(2026, 1, 13, 0, 0, 0, DateTimeKind.Utc), (DateTime?)null), (stored[d1]!.Value, stored[d2]));

        var release = new DateTime(2026, 2, 10, 17, 0, 0, DateTimeKind.Utc);
        // Replacing d1 leaves only its one new row and stores the new release time.
        Assert.Equal(1, await repo.ReplaceDocumentAsync(d1, release, release, [new() { DocumentId = d1, CveId = "CVE-3", ProductId = "p9", CvssBase = 7.5m }], Ct));
        Assert.Equal(release, (await repo.GetStoredDocumentsAsync(Ct))[d1]);
        Assert.Equal(1, await IdAsync("SELECT count(*)::int FROM ref_msrc_fix WHERE document_id = @d", ("d", d1)));
        Assert.True(await repo.HasRowsAsync(Ct));

        // EnsureIndexesAsync creates both named indexes on ref_msrc_fix.
        await repo.EnsureIndexesAsync(Ct);
        Assert.Equal(2, await IdAsync("SELECT count(*)::int FROM pg_indexes WHERE indexname IN ('ix_ref_msrc_fix_line_rev', 'ix_ref_msrc_fix_cve')"));
        File.Delete(gz);
    }

    [Fact]
    public async Task ViewRenderer_renders_a_page_with_field_patterns_and_the_total()
    {
        var name = $"vr{U}name";
        // The field has two patterns. STD wraps the value and appends #{1}, and Print puts P: in
        // front.
        await Db.ExecAsync("""
            INSERT INTO a_fieldpattern (fieldname, style, fieldpattern, fieldcondition) VALUES
                (@n, 'STD', '<b>{VALUE}</b>#{1}', null), (@n, 'Print', 'P:{VALUE}', null)
            """, ("n", name));
        // _cv_total is a window count over all three rows. It is read as the total even though the
        // template's limit returns only two.
        var view = $"select v.{name}, v.n, v.ok, count(*) over () as _cv_total from (values ('a''s', 1, true), ('b', 2, null), ('c', 3, false)) v({name}, n, ok)";
        var template = "select json_agg(val) As JResult from (select {SELECTFIELD} from (" + view + ") yy order by yy.n limit 2) as val";
        var renderer = Repo<IViewRenderer>();

        var page = await renderer.RenderPageAsync(view, template, "STD", "", 30, Ct);
        Assert.Equal(3, page.Total);
        // Row a's becomes <b>a's</b>#1: {1} takes the n column's value and the quote survives. Row
        // b's null ok renders as an empty string.
        Assert.Equal(new[] { "[\"<b>a's</b>#1\",\"1\",\"true\"]", "[\"<b>b</b>#2\",\"2\",\"\"]" }, page.Rows);
        // With both styles listed, the Print pattern is the one applied to the first cell.
        Assert.StartsWith("[\"P:a's\"", (await renderer.RenderPageAsync(view, template, "'STD','Print'", "", 30, Ct)).Rows[0]);
    }

    [Fact]
    public async Task ViewRenderer_without_anchors_keeps_a_row_whose_patterned_cell_is_null()
    {
        var name = $"vr{U}null";
        await Db.ExecAsync("INSERT INTO a_fieldpattern (fieldname, style, fieldpattern) VALUES (@n, 'STD', '<b>{VALUE}</b>')", ("n", name));
        var view = $"select v.{name}, v.n from (values (null::text, 1)) v({name}, n)";
        // This template uses the [{JSONARRAY}] placeholder rather than json_agg.
        var template = "select '[{JSONARRAY}]' from (select {SELECTFIELD} from (" + view + ") yy) x";

        var page = await Repo<IViewRenderer>().RenderPageAsync(view, template, "STD", "", 30, Ct);
        // The null patterned cell renders as an empty string, and the row is still returned.
        Assert.Equal("[\"\",\"1\"]", page.Rows.Single());
    }

    [Fact]
    public async Task Register_items_with_no_tag_are_every_tag()
    {
        var type = $"RT{U}";
        await Db.ExecAsync("INSERT INTO a_projectlog (\"type\", project, title) VALUES (@t, 'A' || @t, 'a'), (@t, 'B' || @t, 'b')", ("t", type));

        // Both rows, inserted with no tag, are returned for the type.
        Assert.Equal(2, (await Repo<IRegisterRepository>().GetItemsAsync(null, [type], true, Ct)).Count);
    }

    [Fact]
    public async Task A_grant_for_a_sign_in_with_only_a_pending_row_grants_that_row()
    {
        string person = $"gp{U}", signIn = $"CORP\\GP{U}";
        // The sign-in exists only as an a_user row that is not yet granted and carries a request
        // date.
        var pending = await IdAsync("""
            INSERT INTO "user" (userid, username) VALUES (@p, 'Pat');
            INSERT INTO a_user (auth_user, granted, requested) VALUES (@s, false, current_date) RETURNING userid
            """, ("p", person), ("s", signIn));
        // The repository is built directly on the container's PgConnectionFactory.
        var repo = new Persistence.Repository.CvUserRepository(Repo<Persistence.PgConnectionFactory>());

        // Granting returns that pending row's id and sets granted on it, rather than adding
        // another row.
        Assert.Equal(pending, (await repo.GrantAsync(person, signIn, "tester", Ct))!.CvUserId);
        Assert.True(await Db.ScalarAsync<bool>("SELECT granted FROM a_user WHERE userid = @id", ("id", pending)));
    }

    [Fact]
    public void The_unit_of_work_begins_again_after_its_transaction_was_committed_or_disposed()
    {
        // Each transaction is ended in a different way: commit, dispose or rollback. Every later
        // BeginTransaction must still succeed, and the test passes when nothing throws.
        var uow = Repo<Application.UnitOfWorkInterfaces.ICVUnitOfWork>();
        uow.BeginTransaction().Commit();
        uow.BeginTransaction().Dispose();
        uow.BeginTransaction().Rollback();
    }
}
