/*
 * Drives the bookmark, clipboard and bit-condition endpoints of the started web API with users and
 * rows seeded straight into the database. Each test makes its names unique, grants each user a
 * role and then checks two things: the JSON answers, and the rows left behind as read back by
 * direct SQL. Roles decide what a user may do. In these tests role 4 is refused admin actions,
 * while role 5 may run them and sees other users' clipboards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Persistence;
using Tests.Support;
using static Tests.Support.Responses;

namespace Tests;

/// <summary>/Bookmarks, /Clipboards and /bit-conditions through the started web API.</summary>
public class ListsTests
{
    /// <summary>
    /// Cuts the name to 24 characters. For "bm" that is "lists_bm_" (9 characters) followed by the
    /// first 15 hex digits of a new guid, so each call is distinct while staying short.
    /// </summary>
    private static string Unique(string what) => $"lists_{what}_{Guid.NewGuid():N}"[..24];

    private static async Task<HttpClient> SignedInAsync(ApiHost api, string user, int role)
    {
        await Db.GrantAsync(user, role);
        return api.As(user);
    }

    /// <summary>A collection with items; a clipboard when it has an owner.</summary>
    private static Task<int> CollectionAsync(string? owner, params string[] items)
        => Db.ScalarAsync<int>("""
            WITH c AS (INSERT INTO a_collection (collectionclassid, name, auth_user)
                       VALUES (CASE WHEN @o::text IS NULL THEN NULL ELSE (SELECT collectionclassid FROM a_collectionclass WHERE classref = '_ClipBoards') END,
                               'lists', @o) RETURNING collectionid),
                 i AS (INSERT INTO a_collectionitem (collectionid, itemid) SELECT c.collectionid, x FROM c, unnest(@items::text[]) x)
            SELECT collectionid FROM c
            """, ("o", owner?.ToUpperInvariant()), ("items", items));

    /// <summary>
    /// Joins a collection's items into one comma-separated string ordered by itemid. coalesce turns
    /// an empty collection into "" rather than null, and the tests compare against "".
    /// </summary>
    private static Task<string?> ItemsAsync(int id)
        => Db.ScalarAsync<string>("SELECT coalesce(string_agg(itemid::text, ',' ORDER BY itemid), '') FROM a_collectionitem WHERE collectionid = @id", ("id", id));

    [Fact]
    public async Task Bookmarks_list_create_marker_launch_and_delete_are_the_users_own()
    {
        using var api = new ApiHost();
        string me = Unique("bm"), stranger = Unique("bx");
        var http = await SignedInAsync(api, me, 3);
        var other = await SignedInAsync(api, stranger, 3);

        // first is the new bookmark's id, which the create answers as a bare JSON number.
        var first = (await JsonAsync(await http.PostAsJsonAsync("/Bookmarks", new { title = "Apps", url = "/views?CID=1" }))).GetInt32();
        var marker = await JsonAsync(await http.PostAsJsonAsync("/Bookmarks/marker", new { url = "/views?CID=2" }));
        Assert.StartsWith("Marker ", marker.GetProperty("title").GetString());

        // With top=1 the total still counts both bookmarks while items holds only one, the marker.
        // It was created after first and comes first in the list.
        var list = await JsonAsync(await http.GetAsync("/Bookmarks?top=1"));
        Assert.Equal(2, list.GetProperty("total").GetInt32());
        Assert.Equal(marker.GetProperty("id").GetInt32(), list.GetProperty("items")[0].GetProperty("id").GetInt32());
        Assert.Equal(1, list.GetProperty("items").GetArrayLength());

        var launch = await JsonAsync(await http.GetAsync($"/Bookmarks/{first}/launch"));
        Assert.Equal("/views?CID=1", launch.GetProperty("url").GetString());
        // Another user asking to launch this bookmark gets 404, the same answer as for a bookmark
        // that does not exist.
        Assert.Equal(HttpStatusCode.NotFound, (await other.GetAsync($"/Bookmarks/{first}/launch")).StatusCode);

        // Another user's delete answers 204, yet the owner's total stays 2. A delete that matches
        // none of the caller's own bookmarks still reports success.
        Assert.Equal(HttpStatusCode.NoContent, (await other.DeleteAsync($"/Bookmarks/{first}")).StatusCode);
        Assert.Equal(2, (await JsonAsync(await http.GetAsync("/Bookmarks"))).GetProperty("total").GetInt32());
        await http.DeleteAsync($"/Bookmarks/{first}");
        // After the owner's own delete, the same launch answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"/Bookmarks/{first}/launch")).StatusCode);
    }

    [Fact]
    public async Task Clipboards_summary_counts_ids_remove_merge_import_and_clear()
    {
        using var api = new ApiHost();
        string me = Unique("cb");
        var http = await SignedInAsync(api, me, 3);
        // one holds a, b, c and two holds c, d. Both get the clipboard class because they have an
        // owner, and CollectionAsync stores that owner upper-cased.
        int one = await CollectionAsync(me, "a", "b", "c"), two = await CollectionAsync(me, "c", "d");

        var summary = await JsonAsync(await http.GetAsync($"/Clipboards?cid={one}&checkedItems=2"));
        Assert.Equal(one, summary.GetProperty("currentId").GetInt32());
        Assert.True(summary.GetProperty("canRemoveChecked").GetBoolean());
        Assert.Equal(2, summary.GetProperty("mine").GetArrayLength());
        // A total of 5 is 3 + 2 across this user's two clipboards, with c counted once in each.
        Assert.Equal(5, (await JsonAsync(await http.GetAsync("/Clipboards/counts"))).GetProperty("total").GetInt32());
        Assert.Equal("a,b,c", await http.GetStringAsync($"/Clipboards/{one}/ids"));

        // Of a and z only a is on the clipboard, so removed is 1 and one is left with b, c.
        var removed = await JsonAsync(await http.PostAsJsonAsync($"/Clipboards/{one}/remove", new { itemIds = new[] { "a", "z" } }));
        Assert.Equal(1, removed.GetProperty("removed").GetInt32());
        // Merging answers the target's id. The union b, c, d keeps a single c.
        Assert.Equal(one, (await JsonAsync(await http.PostAsJsonAsync("/Clipboards/merge", new { sourceId = two, targetId = one }))).GetInt32());
        Assert.Equal("b,c,d", await ItemsAsync(one));

        // Registers an Application source for the upper-cased user name, whose SQL yields d, e and
        // f. An import of the Device type has no source and imports 0.
        api.Services.GetRequiredService<ViewClipboardSources>().Set(me.ToUpperInvariant(),
            new ViewClipboardSource("Application", "SELECT x FROM (VALUES ('d'), ('e'), ('f')) t(x)", 3));
        Assert.Equal(0, (await JsonAsync(await http.PostAsJsonAsync($"/Clipboards/{one}/import", new { itemType = "Device" }))).GetProperty("imported").GetInt32());
        // d is already on the clipboard, so only e and f are added: 2. That leaves b, c, d, e, f,
        // which is the count of 5.
        var imported = await JsonAsync(await http.PostAsJsonAsync($"/Clipboards/{one}/import", new { itemType = "Application" }));
        Assert.Equal(2, imported.GetProperty("imported").GetInt32());
        Assert.Equal(5, (await JsonAsync(await http.GetAsync($"/Clipboards/{one}/count"))).GetInt32());

        // Clearing answers the number of items deleted. The collection's stored itemcount column
        // drops to 0 as well.
        Assert.Equal(5, (await JsonAsync(await http.DeleteAsync($"/Clipboards/{one}/items"))).GetInt32());
        Assert.Equal("", await ItemsAsync(one));
        Assert.Equal(0, await Db.ScalarAsync<int>("SELECT itemcount FROM a_collection WHERE collectionid = @id", ("id", one)));
    }

    [Fact]
    public async Task Clipboards_of_another_user_or_no_clipboard_are_left_alone_and_listed_to_an_admin_only()
    {
        using var api = new ApiHost();
        string owner = Unique("co"), me = Unique("cm"), admin = Unique("ca");
        // This user holds role 4 and owns only mine.
        var http = await SignedInAsync(api, me, 4);
        // theirs has another owner, and plain has no owner, so it never gets the clipboard class.
        int theirs = await CollectionAsync(owner, "a", "b"), plain = await CollectionAsync(null, "a");
        int mine = await CollectionAsync(me, "x");

        // Every read or change on these two collections answers an empty result rather than an
        // error: count 0, empty ids, nothing deleted, removed or merged, and currentId 0. The item
        // checks after the loop show neither collection changed.
        foreach (var id in new[] { theirs, plain })
        {
            Assert.Equal(0, (await JsonAsync(await http.GetAsync($"/Clipboards/{id}/count"))).GetInt32());
            Assert.Equal("", await http.GetStringAsync($"/Clipboards/{id}/ids"));
            Assert.Equal(0, (await JsonAsync(await http.DeleteAsync($"/Clipboards/{id}/items"))).GetInt32());
            Assert.Equal(0, (await JsonAsync(await http.PostAsJsonAsync($"/Clipboards/{id}/remove", new { itemIds = new[] { "a" } }))).GetProperty("removed").GetInt32());
            Assert.Equal(0, (await JsonAsync(await http.PostAsJsonAsync("/Clipboards/merge", new { sourceId = id, targetId = mine }))).GetInt32());
            Assert.Equal(0, (await JsonAsync(await http.GetAsync($"/Clipboards?cid={id}&checkedItems=1"))).GetProperty("currentId").GetInt32());
        }
        Assert.Equal("a,b", await ItemsAsync(theirs));
        Assert.Equal("x", await ItemsAsync(mine));

        // The others list is empty for role 4. A role-5 user sees theirs in it.
        Assert.Equal(0, (await JsonAsync(await http.GetAsync("/Clipboards"))).GetProperty("others").GetArrayLength());
        var others = (await JsonAsync(await (await SignedInAsync(api, admin, 5)).GetAsync("/Clipboards"))).GetProperty("others");
        Assert.Contains(others.EnumerateArray(), c => c.GetProperty("id").GetInt32() == theirs);
    }

    [Fact]
    public async Task BitConditions_list_toggle_dry_run_run_history_and_add_to_group()
    {
        using var api = new ApiHost();
        var http = await SignedInAsync(api, Unique("bc"), 5);
        // group holds o9, and the condition's SQL yields o1 and o2. A run should therefore add two
        // items and remove one.
        int group = await CollectionAsync(null, "o9");
        string name = Unique("cond");
        int id = await Db.ScalarAsync<int>("""
            INSERT INTO a_bitcondition (name, collectionid, sql) VALUES (@n, @g, 'SELECT x FROM (VALUES (''o1''), (''o2'')) t(x)')
            RETURNING bitconditionid
            """, ("n", name), ("g", group));

        // The condition is switched off here, yet the dry run and the runs below still work on it.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsJsonAsync($"/bit-conditions/{id}/toggle", new { active = false })).StatusCode);
        var listed = (await JsonAsync(await http.GetAsync("/bit-conditions"))).EnumerateArray().Single(c => c.GetProperty("id").GetInt32() == id);
        Assert.False(listed.GetProperty("active").GetBoolean());

        // The dry run reports the adds and the removes but leaves the group as it was.
        var dry = await JsonAsync(await http.PostAsync($"/bit-conditions/{id}/dry-run", null));
        Assert.Equal(["o1", "o2"], dry.GetProperty("add").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["o9"], dry.GetProperty("remove").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("o9", await ItemsAsync(group));

        var run = await JsonAsync(await http.PostAsync($"/bit-conditions/{id}/run", null));
        // A real run applies the same difference: 2 added and 1 removed, leaving o1, o2.
        Assert.Equal((2, 1), (run.GetProperty("added").GetInt32(), run.GetProperty("removed").GetInt32()));
        Assert.Equal("o1,o2", await ItemsAsync(group));
        var again = await JsonAsync(await http.PostAsync($"/bit-conditions/{id}/run", null));
        // With limit=1 the history holds only the latest run, the second one. Without a limit both
        // runs are listed.
        var history = await JsonAsync(await http.GetAsync($"/bit-conditions/{id}/history?limit=1"));
        Assert.Equal(again.GetProperty("runId").GetInt32(), history.EnumerateArray().Single().GetProperty("runId").GetInt32());
        Assert.Equal(2, (await JsonAsync(await http.GetAsync($"/bit-conditions/{id}/history"))).GetArrayLength());

        // o2 is already in the group, so of o2, o3 and o4 only 2 are added.
        var added = await JsonAsync(await http.PostAsJsonAsync("/bit-conditions/add-to-group", new { groupId = group, objectIds = new[] { "o2", "o3", "o4" } }));
        Assert.Equal(2, added.GetProperty("added").GetInt32());
        // A group id that no collection has answers 400 with the envelope's success set to false.
        var refused = await http.PostAsJsonAsync("/bit-conditions/add-to-group", new { groupId = -987654, objectIds = new[] { "o5" } });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False((await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task BitConditions_run_with_its_group_gone_fails_and_is_recorded()
    {
        using var api = new ApiHost();
        var http = await SignedInAsync(api, Unique("bg"), 5);
        // The condition names a collection id that no collection has, so its run cannot write a
        // group.
        int id = await Db.ScalarAsync<int>("INSERT INTO a_bitcondition (name, collectionid, sql) VALUES (@n, -987654, 'SELECT 1') RETURNING bitconditionid", ("n", Unique("gone")));

        var res = await http.PostAsync($"/bit-conditions/{id}/run", null);
        // The failed run answers 400, yet it is still recorded in history as one entry with
        // success false.
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        var history = await JsonAsync(await http.GetAsync($"/bit-conditions/{id}/history"));
        Assert.False(history.EnumerateArray().Single().GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task BitConditions_admin_actions_refuse_an_editor()
    {
        const string path = "/bit-conditions/1/run";
        using var api = new ApiHost();
        // A role-4 user gets 403 on the admin-only run, while the plain list still answers 200 for
        // it.
        var http = await SignedInAsync(api, Unique("be"), 4);
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsJsonAsync(path, new { active = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/bit-conditions")).StatusCode);
    }
}
