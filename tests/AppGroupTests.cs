/*
 * Integration tests of the /AppGroup and /Application endpoints. Each test seeds its own rows
 * under a fresh random prefix, calls the API as one of three accounts, and checks the HTTP status,
 * the returned DTO and the database rows. The seed holds three applications, two viewer versions
 * and an editor, installed on three devices, plus planned to-be installs and two licences on the
 * first group. Every expected count can be traced back to those rows. Roles 5, 4 and 3 are the
 * admin, editor and plain accounts, and the last test shows role 3 refused the write actions.
 */
using System.Net;
using System.Net.Http.Json;
using Application.Dtos;
using Tests.Support;

namespace Tests;

/// <summary>/AppGroup and /Application through the web API, on groups, applications and installs put in the database here.</summary>
public class AppGroupTests(ApiHost api) : IClassFixture<ApiHost>
{
    /// <summary>
    /// Account names that SeedAsync grants their roles on every seed, so the same names serve every
    /// test.
    /// </summary>
    private const string Admin = "agt-admin", Editor = "agt-editor", Plain = "agt-plain";
    /// <summary>
    /// The match-type lookup used for Contains criteria; {X} marks where the term goes, and the API
    /// labels this type Contains.
    /// </summary>
    private const string Contains = "like N'%{X}%' ";

    /// <summary>P is the prefix of every value; G1 has two licences; V24 (2 devices, a package), V30 (1 device,
    /// to be on 2) and Ed (1 device) are ungrouped, with vendor P+"Soft".</summary>
    private sealed record Seed(string P, int G1, int G2, string V24, string V30, string Ed);

    /// <summary>
    /// Grants the three roles, makes a unique prefix, ensures group type 0 exists, and inserts two
    /// groups, two licences on G1, three ungrouped applications with their vendor rows, four as-is
    /// installs and two to-be installs.
    /// </summary>
    private static async Task<Seed> SeedAsync()
    {
        await Db.GrantAsync(Admin, 5);
        await Db.GrantAsync(Editor, 4);
        await Db.GrantAsync(Plain, 3);
        // An 8-character slice of a new GUID after "agt" keeps each test's rows apart in the
        // shared database and lets queries find them by prefix.
        var p = "agt" + Guid.NewGuid().ToString("N")[..8];
        // ON CONFLICT DO NOTHING lets every test run this insert, though only the first run
        // creates the type.
        await Db.ExecAsync("INSERT INTO a_appgrouptype (appgrouptype, appgrouptypename, maptobe) VALUES (0, 'Unclassified', true) ON CONFLICT DO NOTHING");
        // Each group id is one more than the highest existing id, or 1 on an empty table, and is
        // returned to the test.
        const string group = "INSERT INTO appgroup (appgroupid, appgroupname, appgrouptype) SELECT coalesce(max(appgroupid), 0) + 1, @n, 0 FROM appgroup RETURNING appgroupid";
        var g1 = await Db.ScalarAsync<int>(group, ("n", p + " G1"));
        var g2 = await Db.ScalarAsync<int>(group, ("n", p + " G2"));
        // As-is installs: V24 on PC1 and PC2 with the package "PKG"+P, V30 on PC3, and Ed on PC1.
        // To-be installs: V30 on PC1 and PC2. Only G1 gets licences: L1 with 10 licences at a cost
        // of 5.5, and L2 with 3 and no cost.
        await Db.ExecAsync("""
            INSERT INTO licence (appgroupid, name, licences, cost) VALUES (@g, @p || ' L1', 10, 5.5), (@g, @p || ' L2', 3, NULL);
            INSERT INTO application (applicationid, name, version, packageid, appgroupid) VALUES
                (@p || 'Viewer 2.4', @p || 'Viewer 2.4', '2.4', 'PKG' || @p, 0),
                (@p || 'Viewer 3.0', @p || 'Viewer 3.0', '3.0', '', 0),
                (@p || 'Editor 1.0', @p || 'Editor 1.0', '1.0', '', 0);
            INSERT INTO appasis (applicationid, vendor) SELECT applicationid, @p || 'Soft' FROM application WHERE applicationid LIKE @p || '%';
            INSERT INTO s_app_asis (applicationid, vendor) SELECT applicationid, @p || 'Soft' FROM application WHERE applicationid LIKE @p || '%';
            INSERT INTO appastasis (assetid, applicationid) VALUES
                (@p || '-PC1', @p || 'Viewer 2.4'), (@p || '-PC2', @p || 'Viewer 2.4'), (@p || '-PC3', @p || 'Viewer 3.0'), (@p || '-PC1', @p || 'Editor 1.0');
            INSERT INTO appasttobe (assetid, applicationid) VALUES (@p || '-PC1', @p || 'Viewer 3.0'), (@p || '-PC2', @p || 'Viewer 3.0');
            """, ("g", g1), ("p", p));
        return new Seed(p, g1, g2, p + "Viewer 2.4", p + "Viewer 3.0", p + "Editor 1.0");
    }

    /// <summary>
    /// Inserts a Contains criterion on the group with scope Application unless another scope is
    /// given, and returns its id.
    /// </summary>
    private static Task<int> CriterionAsync(int group, string term, string scope = "Application") => Db.ScalarAsync<int>(
        "INSERT INTO a_appcriteria (appgroupid, appcriteriatype, appcriteriaterm, altlogicgroup, nominate, appcriteriascope) VALUES (@g, @t, @x, 0, '', @s) RETURNING appcriteriaid",
        ("g", group), ("t", Contains), ("x", term), ("s", scope));

    /// <summary>
    /// Reads an application's group; 0 means ungrouped.
    /// </summary>
    private static Task<int> GroupOfAsync(string app) =>
        Db.ScalarAsync<int>("SELECT appgroupid FROM application WHERE applicationid = @a", ("a", app));

    /// <summary>
    /// Application ids contain spaces, so they are escaped before going into a URL path or query.
    /// </summary>
    private static string E(string s) => Uri.EscapeDataString(s);

    [Fact]
    public async Task Licences_of_a_group_are_listed()
    {
        var s = await SeedAsync();
        var dto = await api.As(Plain).GetFromJsonAsync<AppGroupLicencesDto>($"/AppGroup/{s.G1}/licences");
        // The licences come back in name order, L1 then L2, with L1's cost and L2's null cost
        // kept.
        Assert.Equal([s.P + " L1", s.P + " L2"], dto!.Licences.Select(l => l.Name));
        Assert.Equal(5.5m, dto.Licences[0].Cost);
        Assert.Null(dto.Licences[1].Cost);
    }

    [Fact]
    public async Task A_licence_is_deleted()
    {
        var s = await SeedAsync();
        var id = await Db.ScalarAsync<int>("SELECT licenceid FROM licence WHERE name = @n", ("n", s.P + " L1"));
        // Of G1's two licences, only L2 remains after L1 is deleted.
        var res = await api.As(Admin).DeleteAsync($"/AppGroup/{s.G1}/licences/{id}");
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        Assert.Equal(1, await Db.ScalarAsync<int>("SELECT count(*) FROM licence WHERE appgroupid = @g", ("g", s.G1)));
    }

    [Fact]
    public async Task Auto_map_shows_the_group_its_criteria_and_the_match_types()
    {
        var s = await SeedAsync();
        await CriterionAsync(s.G1, s.P + "Viewer");
        await Db.ExecAsync("UPDATE appgroup SET currentapplication = @a, currentapplicationfixed = true WHERE appgroupid = @g", ("a", s.V24), ("g", s.G1));
        // With V24 fixed as G1's current application, the assigned package is V24's and the
        // nomination is of kind Fixed; the one criterion comes back labelled Contains.
        var dto = await api.As(Plain).GetFromJsonAsync<AppGroupAutoMapDto>($"/AppGroup/{s.G1}/auto-map");
        Assert.Equal(s.P + " G1", dto!.Info.AppGroupName);
        Assert.Equal("PKG" + s.P, dto.Info.AssignedPackage);
        Assert.Equal("Contains", Assert.Single(dto.Criteria).Label);
        Assert.Contains(dto.CriteriaTypes, t => t.Lookup == Contains);
        Assert.Equal("Fixed", dto.Nomination!.Kind);
    }

    [Fact]
    public async Task Criteria_are_added_with_the_scope_spelled_as_stored()
    {
        var s = await SeedAsync();
        // The scope " vendor ", with its spaces and lower case, is accepted and stored as
        // "Vendor".
        var res = await api.As(Admin).PostAsJsonAsync($"/AppGroup/{s.G1}/auto-map/criteria",
            new AppGroupCriteriaAddRequest { Scope = " vendor ", Type = Contains, Term = s.P + "Soft" });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        Assert.Equal("Vendor", await Db.ScalarAsync<string>("SELECT appcriteriascope FROM a_appcriteria WHERE appgroupid = @g", ("g", s.G1)));
    }

    [Theory]
    [InlineData("Site", Contains, "Viewer", "Choose Application or Vendor.")]
    [InlineData("Application", "like '{X}'", "Viewer", "Choose a match type from the list.")]
    [InlineData("Application", Contains, " Viewer", "The term starts with a space")]
    [InlineData("Application", Contains, "Vi", "A term of one or two characters")]
    [InlineData("Application", Contains, "dup", "That rule is already in this branch.")]
    public async Task Criteria_that_break_a_rule_are_refused(string scope, string type, string term, string error)
    {
        var s = await SeedAsync();
        // In the duplicate case the term is stored first and then posted again. That term starts
        // with P, so the row count expected below is 1 for this case and 0 for all the others.
        if (term == "dup") await CriterionAsync(s.G1, term = s.P + "Viewer");
        var res = await api.As(Admin).PostAsJsonAsync($"/AppGroup/{s.G1}/auto-map/criteria",
            new AppGroupCriteriaAddRequest { Scope = scope, Type = type, Term = term });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Contains(error, await res.Content.ReadAsStringAsync());
        // A refusal adds nothing: the count is what was there before the post.
        Assert.Equal(term.StartsWith(s.P) ? 1 : 0, await Db.ScalarAsync<int>("SELECT count(*) FROM a_appcriteria WHERE appgroupid = @g", ("g", s.G1)));
    }

    [Fact]
    public async Task Criteria_preview_counts_the_matching_applications_by_group()
    {
        var s = await SeedAsync();
        // Moving V30 to G2 makes one of the matches grouped elsewhere.
        await Db.ExecAsync("UPDATE application SET appgroupid = @g WHERE applicationid = @a", ("g", s.G2), ("a", s.V30));
        var res = await api.As(Admin).PostAsJsonAsync($"/AppGroup/{s.G1}/auto-map/criteria/preview",
            new AppGroupCriteriaAddRequest { Scope = "Application", Type = Contains, Term = s.P + "viewer" });
        var dto = await res.Content.ReadFromJsonAsync<AppGroupCriteriaPreviewDto>();
        Assert.Null(dto!.Error);
        // The lower-case "viewer" still matches both viewers: 2 matches, V24 unassigned and V30 in
        // G2, while the editor does not match.
        Assert.Equal((2, 1, 1), (dto.Matches, dto.Unassigned, dto.InOtherGroups));
        Assert.Equal(s.P + " G2", Assert.Single(dto.TopOtherGroups).AppGroupName);
    }

    [Fact]
    public async Task Criteria_are_deleted()
    {
        var s = await SeedAsync();
        var id = await CriterionAsync(s.G1, s.P + "Viewer");
        await CriterionAsync(s.G1, s.P + "Editor");
        var res = await api.As(Admin).DeleteAsync($"/AppGroup/{s.G1}/auto-map/criteria/{id}");
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        // Of the two criteria, only the Editor term remains after the Viewer one is deleted by its
        // id.
        Assert.Equal(s.P + "Editor", await Db.ScalarAsync<string>("SELECT string_agg(appcriteriaterm, ',') FROM a_appcriteria WHERE appgroupid = @g", ("g", s.G1)));
    }

    [Fact]
    public async Task The_current_application_is_set_and_cleared()
    {
        var s = await SeedAsync();
        var url = $"/AppGroup/{s.G1}/auto-map/current-app";
        // The current application and its fixed flag read back as one string, such as the V24 id
        // followed by "/true".
        const string sql = "SELECT currentapplication || '/' || currentapplicationfixed FROM appgroup WHERE appgroupid = @g";
        Assert.Equal(HttpStatusCode.NoContent, (await api.As(Admin).PostAsJsonAsync(url, new AppGroupCurrentAppRequest { ApplicationId = s.V24, Fixed = true })).StatusCode);
        Assert.Equal(s.V24 + "/true", await Db.ScalarAsync<string>(sql, ("g", s.G1)));
        // Posting "-" clears the current application to an empty name, which reads back as
        // "/false": fixed is off even though the request sends true.
        await api.As(Admin).PostAsJsonAsync(url, new AppGroupCurrentAppRequest { ApplicationId = "-", Fixed = true });
        Assert.Equal("/false", await Db.ScalarAsync<string>(sql, ("g", s.G1)));
    }

    [Fact]
    public async Task Commit_maps_the_matching_applications_into_the_group()
    {
        var s = await SeedAsync();
        await CriterionAsync(s.G1, s.P + "Viewer");
        // G2's vendor rule matches all three applications, since they share the vendor P+"Soft".
        await CriterionAsync(s.G2, s.P + "Soft", "Vendor");
        var res = await api.As(Admin).PostAsJsonAsync($"/AppGroup/{s.G1}/auto-map/commit",
            new AppGroupCommitRequest { NominatedApplication = s.V30 });
        var dto = await res.Content.ReadFromJsonAsync<AppGroupCommitResultDto>();
        // G1's commit maps the two viewers and leaves the editor ungrouped.
        Assert.Equal((true, 2), (dto!.Ran, dto.Mapped));
        Assert.Equal([s.G1, s.G1, 0], [await GroupOfAsync(s.V24), await GroupOfAsync(s.V30), await GroupOfAsync(s.Ed)]);

        // A second group whose vendor rule matches all three takes only the ungrouped one.
        dto = await (await api.As(Admin).PostAsJsonAsync($"/AppGroup/{s.G2}/auto-map/commit", new AppGroupCommitRequest()))
            .Content.ReadFromJsonAsync<AppGroupCommitResultDto>();
        // Mapped 1 is the editor; the 2 skipped are the viewers that stay in G1.
        Assert.Equal((1, 2), (dto!.Mapped, dto.Skipped));
        Assert.Equal(s.G2, await GroupOfAsync(s.Ed));
        // The nominated V30 is G1's current application after its commit, and G2's commit leaves
        // it unchanged.
        Assert.Equal(s.V30, await Db.ScalarAsync<string>("SELECT currentapplication FROM appgroup WHERE appgroupid = @g", ("g", s.G1)));
    }

    [Fact]
    public async Task Matching_apps_lists_the_matches_most_installed_first_and_nominates_one()
    {
        var s = await SeedAsync();
        await CriterionAsync(s.G1, s.P + "Viewer");
        await Db.ExecAsync("UPDATE application SET appgroupid = @g WHERE applicationid = @a", ("g", s.G2), ("a", s.V30));
        var dto = await api.As(Plain).GetFromJsonAsync<AppGroupMatchingAppsDto>($"/AppGroup/{s.G1}/auto-map/matching-apps");
        // V24 has 2 as-is installs and V30 has 1, so V24 comes first. The group name is empty for
        // the ungrouped V24 and is G2's for V30.
        Assert.Equal([(s.V24, 2, ""), (s.V30, 1, s.P + " G2")], dto!.Apps.Select(a => (a.ApplicationId, a.InstallCount, a.AppGroupName)));
        // V24, the one application seeded with a package id, is the nomination, of kind Package.
        Assert.Equal(("Package", s.V24), (dto.Nomination!.Kind, dto.Nomination.ApplicationId));
    }

    [Fact]
    public async Task From_application_start_suggests_a_name_without_the_version()
    {
        var s = await SeedAsync();
        // The id is sent in upper case and still found, and the suggested name drops the version "
        // 2.4".
        var dto = await api.As(Admin).GetFromJsonAsync<AppGroupFromApplicationStartDto>($"/AppGroup/from-application?applicationId={E(s.V24.ToUpperInvariant())}");
        Assert.Equal((s.V24, s.P + "Viewer"), (dto!.ApplicationId, dto.SuggestedName));
        // An id that names no application gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await api.As(Admin).GetAsync($"/AppGroup/from-application?applicationId={s.P}none")).StatusCode);
    }

    [Fact]
    public async Task From_application_preview_counts_who_would_join()
    {
        var s = await SeedAsync();
        // With the editor in G2, the term P matches all three applications: two join and one is
        // counted as in another group.
        await Db.ExecAsync("UPDATE application SET appgroupid = @g WHERE applicationid = @a", ("g", s.G2), ("a", s.Ed));
        var res = await api.As(Admin).PostAsJsonAsync("/AppGroup/from-application/preview",
            new AppGroupFromApplicationRequest { ApplicationId = s.V24, Name = s.P + " New", Term = s.P });
        var dto = await res.Content.ReadFromJsonAsync<AppGroupFromApplicationPreviewDto>();
        Assert.Equal((null, true, 2, 1), (dto!.Error, dto.MatchesThisApplication, dto.Joining, dto.InOtherGroups));
    }

    [Fact]
    public async Task From_application_create_makes_a_group_holding_the_matches()
    {
        var s = await SeedAsync();
        var res = await api.As(Admin).PostAsJsonAsync("/AppGroup/from-application",
            new AppGroupFromApplicationRequest { ApplicationId = s.V30, Name = $"  {s.P}   Viewers ", Term = s.P + "Viewer" });
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var dto = await res.Content.ReadFromJsonAsync<AppGroupFromApplicationResultDto>();
        // V24, not the V30 the request names, becomes the current application, and both viewers
        // join.
        Assert.Equal((s.P + " Viewers", 2, s.V24), (dto!.AppGroupName, dto.Joined, dto.CurrentApplication));
        // Both viewers land in the new group, and the editor stays ungrouped.
        Assert.Equal([dto.AppGroupId, dto.AppGroupId, 0], [await GroupOfAsync(s.V24), await GroupOfAsync(s.V30), await GroupOfAsync(s.Ed)]);
        // The three devices with a member installed are to have the host.
        Assert.Equal(3, dto.ToBeDevices);
    }

    [Theory]
    [InlineData("  ", "Enter a name for the app group.")]
    [InlineData("{p} g1", "There is already an app group called")]
    public async Task From_application_create_refuses_an_empty_or_taken_name(string name, string error)
    {
        var s = await SeedAsync();
        var res = await api.As(Admin).PostAsJsonAsync("/AppGroup/from-application",
            new AppGroupFromApplicationRequest { ApplicationId = s.V24, Name = name.Replace("{p}", s.P), Term = s.P + "Viewer" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Contains(error, await res.Content.ReadAsStringAsync());
        // Neither refusal puts V24 in a group.
        Assert.Equal(0, await GroupOfAsync(s.V24));
    }

    [Fact]
    public async Task Application_attributes_are_read()
    {
        var s = await SeedAsync();
        await Db.ExecAsync("UPDATE application SET appgroupid = @g WHERE applicationid = @a", ("g", s.G1), ("a", s.V30));
        var dto = await api.As(Plain).GetFromJsonAsync<ApplicationAttributesDto>($"/Application/{E(s.V30)}/attributes");
        // With V30 in G1, the expected values are the vendor P+"Soft", 1 as-is install on PC3, and
        // 2 to-be installs on PC1 and PC2.
        Assert.Equal((s.P + "Soft", s.P + " G1", 1, 2), (dto!.Vendor, dto.AppGroupName, dto.AsIsInstalls, dto.ToBeInstalls));
        // An unknown application gives 204 No Content, not 404.
        Assert.Equal(HttpStatusCode.NoContent, (await api.As(Plain).GetAsync($"/Application/{s.P}none/attributes")).StatusCode);
    }

    [Theory]
    [InlineData("", "ToBe", new[] { "-PC1", "-PC2" })]
    [InlineData("?scope=asis", "AsIs", new[] { "-PC3" })]
    public async Task Application_distribution_lists_the_devices_of_the_scope(string query, string scope, string[] pcs)
    {
        var s = await SeedAsync();
        // With no query the scope is to-be, listing PC1 and PC2; scope=asis lists the as-is device
        // PC3.
        var dto = await api.As(Plain).GetFromJsonAsync<ApplicationDistributionDto>($"/Application/{E(s.V30)}/distribution{query}");
        Assert.Equal(scope, dto!.Scope);
        Assert.Equal(pcs.Select(pc => s.P + pc), dto.AssetIds);
    }

    [Fact]
    public async Task Application_dependencies_list_parents_and_children()
    {
        var s = await SeedAsync();
        // V24 needs Ed, so V24 is Ed's parent; V30 runs V24, so V30 is V24's parent.
        await Db.ExecAsync("INSERT INTO appdependency (parentapplicationid, childapplicationid, relationship) VALUES (@a, @b, 'needs'), (@c, @a, 'runs')",
            ("a", s.V24), ("b", s.Ed), ("c", s.V30));
        var dto = await api.As(Plain).GetFromJsonAsync<ApplicationDependenciesDto>($"/Application/{E(s.V24)}/dependencies");
        Assert.Equal((s.Ed, "needs"), (Assert.Single(dto!.Children).ChildApplicationId, dto.Children[0].Relationship));
        Assert.Equal(s.V30, Assert.Single(dto.Parents).ParentApplicationId);
    }

    [Fact]
    public async Task An_editor_adds_a_dependency()
    {
        var s = await SeedAsync();
        var res = await api.As(Editor).PostAsJsonAsync($"/Application/{E(s.V24)}/dependencies",
            new ApplicationDependencyAddRequest { OtherApplicationId = s.Ed, Relationship = "needs" });
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        // The author is compared in upper case, so the stored case of the editor's name does not
        // matter.
        Assert.Equal("needs/" + Editor.ToUpperInvariant(), await Db.ScalarAsync<string>(
            "SELECT relationship || '/' || upper(author) FROM appdependency WHERE parentapplicationid = @a AND childapplicationid = @b", ("a", s.V24), ("b", s.Ed)));
    }

    [Fact]
    public async Task An_editor_removes_a_dependency()
    {
        var s = await SeedAsync();
        await Db.ExecAsync("INSERT INTO appdependency (parentapplicationid, childapplicationid) VALUES (@a, @b), (@a, @c)", ("a", s.V24), ("b", s.Ed), ("c", s.V30));
        // The parent and child are given in the query string; only that pair is removed, and V24's
        // link to V30 stays.
        var res = await api.As(Editor).DeleteAsync($"/Application/{E(s.V24)}/dependencies?parent={E(s.V24)}&child={E(s.Ed)}");
        Assert.Equal(HttpStatusCode.NoContent, res.StatusCode);
        Assert.Equal(s.V30, await Db.ScalarAsync<string>("SELECT string_agg(childapplicationid, ',') FROM appdependency WHERE parentapplicationid = @a", ("a", s.V24)));
    }

    [Theory]
    [InlineData("POST", "/AppGroup/1/auto-map/commit")]
    [InlineData("POST", "/Application/x/dependencies")]
    public async Task A_plain_account_is_refused_the_admin_and_editor_actions(string method, string url)
    {
        // Only the plain grant is needed. Group 1 and application "x" need not exist, since 403 is
        // expected whatever they hold.
        await Db.GrantAsync(Plain, 3);
        var req = new HttpRequestMessage(new HttpMethod(method), url);
        // POSTs carry an empty JSON object as their body.
        if (method == "POST") req.Content = JsonContent.Create(new { });
        Assert.Equal(HttpStatusCode.Forbidden, (await api.As(Plain).SendAsync(req)).StatusCode);
    }
}
