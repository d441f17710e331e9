/*
 * Integration tests that start the web API host and resolve services that no controller calls,
 * mostly from a fresh scope. Each test seeds rows directly through the Db helpers, calls the
 * service, and then asserts on both the returned values and the database contents. Names and users
 * get a random ten-character token, so that only the rows a test inserts match its queries.
 * Rejection paths, such as exceptions, returned errors, nulls and false results, are checked next
 * to the successful calls.
 */
using System.Text.Json.Nodes;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Service.Services;
using Tests.Support;

namespace Tests;

/// <summary>The services that no controller calls, resolved from the started web API's container.</summary>
public class ServicesTests
{
    /// <summary>
    /// Takes the first 10 of the 32 hex digits that the "N" format gives, so "REG" + U() yields a
    /// user name such as "REG" followed by ten hex characters.
    /// </summary>
    private static string U() => Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The SQL must return exactly one integer column, either a RETURNING id or a SELECT of an id;
    /// the ! only silences the nullability warning on the task.
    /// </summary>
    private static Task<int> NewIdAsync(string sql, params (string, object?)[] args) => Db.ScalarAsync<int>(sql, args)!;

    /// <summary>
    /// Passed where the edit and save calls take a dev-mode check, so these tests always run the
    /// non-development path.
    /// </summary>
    private static readonly Func<Task<bool>> NotDev = () => Task.FromResult(false);

    [Fact]
    public async Task Register_project_tasks_progress_comment_pin_and_history()
    {
        using var api = new ApiHost();
        // Resolving from a scope rather than the root provider lets services registered as scoped
        // be obtained.
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IRegisterService>();
        var u = U();
        var user = "REG" + u;
        // CreateProjectAsync runs after this insert, which makes sure the PROJECT dashboard row
        // with id -1 exists; ON CONFLICT DO NOTHING leaves an existing row as it is, so the test
        // can repeat.
        await Db.ExecAsync("""
            INSERT INTO brivelin_dashboard (brivelin_dashboardid, reference, json)
            VALUES (-1, 'PROJECT', '{"Widgets":[{"general":{"title":"Project"},"data":{}}],"Items":[]}') ON CONFLICT DO NOTHING
            """);

        // A name that is only whitespace must be rejected by throwing, not by returning a result.
        await Assert.ThrowsAsync<ArgumentException>(() => svc.CreateProjectAsync(new() { Name = " ", Tag = "E" + u }, user, user));
        var project = await svc.CreateProjectAsync(new() { Name = "Project " + u, Tag = "P" + u }, user, "id" + u);
        // The pin is looked up under "id" + u, the third argument, so the pin is stored against
        // that argument rather than the second.
        Assert.Equal(1, await Db.ScalarAsync<long>("SELECT count(*) FROM a_menuuserpin WHERE authuserid = @u AND url = @url",
            ("u", "id" + u), ("url", "/dashboard/" + project.Reference)));

        var first = await svc.CreateTaskAsync(project.Id, new() { Name = "Design", StartDate = "2025-01-06", EndDate = "2025-01-10" }, user);
        var second = await svc.CreateTaskAsync(project.Id, new() { Name = "Build", StartDate = "2025-01-13", EndDate = "2025-01-17" }, user);
        // The whole id list in a new order returns the tasks in that order; the next assertion
        // shows that a list missing a task is rejected.
        var reordered = await svc.ReorderTasksAsync(project.Id, "", [second.Id, first.Id], user);
        Assert.Equal(["Build", "Design"], reordered.Select(t => t.Name));
        await Assert.ThrowsAsync<ArgumentException>(() => svc.ReorderTasksAsync(project.Id, "", [first.Id], user));

        var cid = await NewIdAsync("INSERT INTO a_collection (name) VALUES (@n) RETURNING collectionid", ("n", "Open " + u));
        await Db.ExecAsync("INSERT INTO a_collectionitem (collectionid, itemid) VALUES (@c, 'a'), (@c, 'b')", ("c", cid));
        // The collection holds two items, a and b, and is set as the only progress line; the line
        // reports the collection name.
        var set = await svc.SetProgressAsync(project.Id, new() { Lines = [new() { CollectionId = cid }] }, user);
        Assert.Equal("Open " + u, set.ProgressLines.Single().Collection);
        // Replaces the project dashboard JSON with a progress item whose uuid is pg1, so that
        // CaptureProgressAsync can find it; the captured value 2 matches the two collection items.
        await Db.ExecAsync("""UPDATE brivelin_dashboard SET json = '{"Items":[{"type":"progress","uuid":"pg1","data":{}}]}' WHERE brivelin_dashboardid = @d""",
            ("d", project.DashboardId));
        var captured = await svc.CaptureProgressAsync(project.Id, "pg1", user);
        Assert.Equal(2m, captured.Values.Single().Value);

        // The log type row must exist before CreateAsync will accept "Risk" + u as a type.
        await Db.ExecAsync("INSERT INTO a_projectlogtype (name) VALUES (@n)", ("n", "Risk" + u));
        var item = await svc.CreateAsync(new() { Type = "Risk" + u, Tag = project.Tag, Title = "Slow start" }, user);
        await svc.AddCommentAsync(item.Id, "Looked at it", user);
        var history = await svc.GetHistoryAsync(item.Id);
        // The comment added later comes before the creation entry, and the creation text names the
        // type and GREEN.
        Assert.Equal(["Looked at it", "Created as Risk" + u + ", GREEN."], history.Select(h => h.Comment));
    }

    [Fact]
    public async Task Edit_reads_forms_creates_saves_and_deletes_a_collection()
    {
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IEditService>();
        var u = U();
        var classId = await NewIdAsync("INSERT INTO a_collectionclass (name, classref) VALUES (@n, @n) RETURNING collectionclassid", ("n", "Class" + u));

        // ID "-1" asks for a blank form; formStructure is turned into a map from Column to
        // Property, in which name is editable ("") and cref is HIDDEN.
        var blank = JsonNode.Parse((await svc.GetEditDataAsync("A_Collection", "-1", "me", 5, NotDev))!)!;
        var props = blank["formStructure"]!.AsArray().ToDictionary(c => (string)c!["Column"]!, c => (string)c!["Property"]!);
        Assert.Equal(("", "HIDDEN"), (props["name"], props["cref"]));

        // A save without a name gives an error message in the result instead of throwing.
        Assert.Equal("Give the collection a name.",
            (await svc.SaveAsync(new() { ["REF"] = "A_Collection", ["ID"] = "-1", ["collectionid"] = "" }, NotDev)).Error);
        var created = await svc.SaveAsync(new()
        {
            ["REF"] = "A_Collection", ["ID"] = "-1", ["collectionid"] = "", ["name"] = "Edit " + u, ["CollectionClassID"] = classId.ToString(),
        }, NotDev);
        // The redirect uses the classref of the chosen class.
        Assert.Equal("/admin/collection?classRef=Class" + u, created.RedirectUrl);
        // Finding the row by cref "Edit_" + u and order 1 shows that the save derived cref from
        // the name, with the space turned into an underscore, and set order to 1.
        var id = await NewIdAsync("SELECT collectionid FROM a_collection WHERE name = @n AND cref = @c AND \"order\" = 1",
            ("n", "Edit " + u), ("c", "Edit_" + u));

        var form = JsonNode.Parse((await svc.GetEditDataAsync("A_Collection", id.ToString(), "me", 5, NotDev))!)!;
        Assert.Equal("Edit " + u, (string)form["recordData"]!["name"]!);
        // Later saves identify the record through _IdentityField and _IdentityValue instead of ID;
        // new(identity) copies the dictionary, so each call's extra keys stay separate.
        var identity = new Dictionary<string, string> { ["REF"] = "A_Collection", ["_IdentityField"] = "collectionid", ["_IdentityValue"] = id.ToString() };
        // A SAVE that carries only description changes that column and leaves name as it is.
        await svc.SaveAsync(new(identity) { ["_Operation"] = "SAVE", ["description"] = "Changed" }, NotDev);
        Assert.Equal("Changed", await Db.ScalarAsync<string>("SELECT description FROM a_collection WHERE collectionid = @i", ("i", id)));

        // While the item is marked as controlled, DELETE returns an error; once the mark is
        // cleared, the delete succeeds and the row is gone.
        Assert.Equal(1, await svc.MakeControlledItemAsync("A_Collection", id.ToString(), true));
        Assert.NotNull((await svc.SaveAsync(new(identity) { ["_Operation"] = "DELETE" }, NotDev)).Error);
        await svc.MakeControlledItemAsync("A_Collection", id.ToString(), false);
        Assert.Null((await svc.SaveAsync(new(identity) { ["_Operation"] = "DELETE" }, NotDev)).Error);
        Assert.Equal(0, await Db.ScalarAsync<long>("SELECT count(*) FROM a_collection WHERE collectionid = @i", ("i", id)));
    }

    [Fact]
    public async Task AdminMenu_gives_the_context_of_a_record()
    {
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IAdminMenuService>();
        var u = U();
        // The classref differs from the name, so the ClassRef assertion proves that it is read
        // from the classref column.
        var classId = await NewIdAsync("INSERT INTO a_collectionclass (name, classref) VALUES (@n, @r) RETURNING collectionclassid",
            ("n", "Class" + u), ("r", "Act_" + u));
        // The collections are inserted out of order, so the later assertion proves they are sorted
        // by "order"; the tablepermit row with commenton true is the source of CommentOn.
        await Db.ExecAsync("""
            INSERT INTO a_collection (collectionclassid, name, "order") VALUES (@c, 'Second', 2), (@c, 'First', 1);
            INSERT INTO a_tablepermit ("table", commenton) VALUES (@t, true)
            """, ("c", classId), ("t", "Tbl" + u));

        var ctx = await svc.GetContextAsync("Tbl" + u, "7", classId.ToString(), null, null, "Act " + u);
        Assert.True(ctx.CommentOn);
        Assert.Equal("Act_" + u, ctx.ClassRef);
        Assert.Equal(["First", "Second"], ctx.Collections.Select(c => c.Name));
        Assert.True(ctx.Actionalytic!.HasCollectionClass);
    }

    [Fact]
    public async Task Asset_as_is_applications_collections_and_model_spec()
    {
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IAssetService>();
        var u = U();
        var asset = "PC" + u;
        // The asset's make and model match one modelspec row; of the two as-is applications only
        // Calc has a vendor, and only Calc is planned as to-be.
        await Db.ExecAsync("""
            INSERT INTO asset (assetid, make, model) VALUES (@a, 'Make' || @u, 'M1');
            INSERT INTO modelspec (make, model, "type", teckwh) VALUES ('Make' || @u, 'M1', 'Desktop', 42.5);
            INSERT INTO appastasis (assetid, applicationid) VALUES (@a, 'Edit' || @u), (@a, 'Calc' || @u);
            INSERT INTO appasis (applicationid, vendor) VALUES ('Calc' || @u, 'Vendor' || @u);
            INSERT INTO appasttobe (assetid, applicationid) VALUES (@a, 'Calc' || @u)
            """, ("a", asset), ("u", u));
        var c1 = await NewIdAsync("INSERT INTO a_collection (name) VALUES ('One') RETURNING collectionid");
        var c2 = await NewIdAsync("INSERT INTO a_collection (name) VALUES ('Two') RETURNING collectionid");
        // This collection gets a random negative id; although it is passed in both updates, it is
        // not listed as a member afterward.
        var controlled = await NewIdAsync("INSERT INTO a_collection (collectionid, name) VALUES (@i, 'Product') RETURNING collectionid",
            ("i", -Random.Shared.Next(100_000, int.MaxValue)));

        var asIs = await svc.GetAsIsAsync(asset);
        // As-is applications come back sorted by application id, and a missing vendor becomes an
        // empty string.
        Assert.Equal([("Calc" + u, "Vendor" + u), ("Edit" + u, "")], asIs.Select(a => (a.ApplicationId, a.Vendor)));
        var apps = await svc.GetApplicationsAsync(asset, 3);
        Assert.Equal((2, "Calc" + u, false), (apps.AsIs.Count, apps.ToBe.Single(), apps.CanEdit));

        await svc.UpdateCollectionsAsync(asset, new() { CollectionIds = [c1, controlled] }, devMode: false);
        // The second update replaces c1 with c2 instead of adding to it, so c2 is the only member
        // left.
        await svc.UpdateCollectionsAsync(asset, new() { CollectionIds = [c2, controlled] }, devMode: false);
        var member = (await svc.GetCollectionsAsync(asset, null, 4, false)).Collections.Where(c => c.Member).Select(c => c.CollectionId);
        Assert.Equal([c2], member);

        Assert.Equal(42.5m, (await svc.GetModelSpecAsync(asset))!.TecKwh);
        // An asset with no make and model match gives null, not an exception.
        Assert.Null(await svc.GetModelSpecAsync("None" + u));
    }

    [Fact]
    public async Task Advert_of_the_day_dismissed_listed_and_updated()
    {
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IAdvertService>();
        var u = U();
        // Every existing advert is made inactive, so only these three compete; Expired has the
        // lowest order but ended yesterday, so First (order 1) wins.
        await Db.ExecAsync("""
            UPDATE a_advert SET active = false;
            INSERT INTO a_advert (title, "order") VALUES ('Second ' || @u, 2), ('First ' || @u, 1), ('Expired ' || @u, 0);
            UPDATE a_advert SET enddate = current_date - 1 WHERE title = 'Expired ' || @u
            """, ("u", u));

        var today = await svc.GetTodayAsync("ADV" + u);
        Assert.Equal("First " + u, today.Title);
        // Dismissal applies per user: ADV moves on to Second, while OTHER still gets First.
        await svc.DismissAsync(today.Id, "ADV" + u);
        Assert.Equal("Second " + u, (await svc.GetTodayAsync("ADV" + u)).Title);
        Assert.Equal("First " + u, (await svc.GetTodayAsync("OTHER" + u)).Title);

        var listed = (await svc.ListAdminAsync()).Single(a => a.Id == today.Id);
        Assert.Equal(1, listed.Dismissals);
        Assert.True(await svc.UpdateAdminAsync(today.Id, new() { Title = "Renamed " + u }));
        // listed.Active was read before the update, so the update is not what makes it true.
        Assert.Equal(("Renamed " + u, true), ((await svc.GetAdminAsync(today.Id))!.Title, listed.Active));
        // An id with no row makes UpdateAdminAsync return false instead of throwing.
        Assert.False(await svc.UpdateAdminAsync(int.MaxValue, new() { Title = "x" }));
    }

    [Fact]
    public async Task Alerts_unread_then_all_marked_read()
    {
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var svc = scope.ServiceProvider.GetRequiredService<IAlertService>();
        var u = U();
        // Alerts are created through the database function alert-post, two for user A and one for
        // user B.
        foreach (var (user, title) in new[] { ("A" + u, "Import finished"), ("A" + u, "Import failed"), ("B" + u, "Other") })
            await Db.ExecAsync("SELECT \"alert-post\"(@u, @t, 'm', '/admin/files', true)", ("u", user), ("t", title));

        // Asking with the lowercase "a" + u still finds user A's alerts, and the newer one comes
        // first.
        Assert.Equal(["Import failed", "Import finished"], (await svc.GetUnreadAsync("a" + u, default)).Select(a => a.Title));
        // Marking all alerts read for A leaves B's alert unread.
        await svc.MarkAllReadAsync("A" + u, default);
        Assert.Empty(await svc.GetUnreadAsync("A" + u, default));
        Assert.Single(await svc.GetUnreadAsync("B" + u, default));
    }

    [Fact]
    public async Task ActiveScanPolicy_loads_its_settings_and_checks_domains()
    {
        using var api = new ApiHost();
        // The policy is resolved from the root provider, without a scope.
        var policy = api.Services.GetRequiredService<ActiveScanPolicy>();
        var u = U();
        // The upsert overwrites any earlier settings; with these values 'TRUE' turns Nmap on and
        // 'yes' leaves TLS off.
        await Db.ExecAsync("""
            INSERT INTO externalthreat_activesetting (key, value) VALUES ('Enabled', 'TRUE'), ('Nmap', 'true'), ('Tls', 'yes')
            ON CONFLICT (key) DO UPDATE SET value = excluded.value;
            INSERT INTO externalthreat_authorizeddomain (domain) VALUES ('.lead' || @u || '.example'), ('plain' || @u || '.example')
            """, ("u", u));

        // LoadAsync must run after the seeding, or the policy would not see these settings and
        // domains.
        await policy.LoadAsync();
        Assert.Equal((true, false), (policy.NmapEnabled, policy.TlsEnabled));
        // An authorized domain with a leading dot accepts both the bare domain and its subdomains.
        Assert.True(policy.IsDomainAuthorized($"lead{u}.example"));
        Assert.True(policy.IsHostAuthorized($"www.lead{u}.example"));
        Assert.True(policy.IsHostAuthorized($"plain{u}.example"));
        Assert.False(policy.IsHostAuthorized($"badplain{u}.example"));
        Assert.False(policy.IsDomainAuthorized($"www.plain{u}.example"));
    }
}
