/*
 * Exercises the Connector upload and processing routes and the Azure endpoint syncs against the
 * shared database and an in-process web host. Helpers seed one active pipe of a given type so
 * processing has something to run. Other helpers poll a_alert for the outcome message that
 * background work posts after the HTTP call returns. The sync tests write JSON files with
 * ArmFolder, serve them through AzureArmStandIn, stage a subscription list for a run id, then call
 * each IGraphEndpointSync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Stubs.AzureArm;
using Tests.Support;

namespace Tests;

/// <summary>/Connector (M365 CSV files, Azure usage) and the Azure syncs against the ARM stand-in.</summary>
public class ConnectorTests
{
    private const string Admin = "conn_admin";

    /// <summary>
    /// Sends the text as a multipart form with a single part named "file". The file name defaults
    /// to file.csv.
    /// </summary>
    private static HttpContent Csv(string text, string name = "file.csv") =>
        new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(text)), "file", name } };

    /// <summary>One active pipe of <paramref name="type"/>, one event step running <paramref name="sql"/>.</summary>
    private static Task PipeAsync(string type, string name, string sql) => Db.ExecAsync("""
        DELETE FROM a_pipestep WHERE pipeid IN (SELECT pipeid FROM a_pipe WHERE pipetype = @t::citext);
        DELETE FROM a_pipe WHERE pipetype = @t::citext;
        WITH e AS (INSERT INTO sys_event (eventtype, active, description, sql) VALUES ('sql', true, @n, @s) RETURNING eventid),
             p AS (INSERT INTO a_pipe (name, pipetype, active) VALUES (@n, @t, true) RETURNING pipeid)
        INSERT INTO a_pipestep (pipeid, position, targettype, targetid) SELECT p.pipeid, 1, 'E', e.eventid FROM p, e;
        """, ("t", type), ("n", name), ("s", sql));

    /// <summary>
    /// coalesce gives 0 on an empty a_alert, so passing the result as since still sees every later
    /// alert.
    /// </summary>
    private static Task<int> LastAlertAsync() => Db.ScalarAsync<int>("SELECT coalesce(max(alertid), 0) FROM a_alert");

    /// <summary>The outcome alert of a background run (after alert <paramref name="since"/>), once it is posted.</summary>
    private static async Task<string> AlertAsync(string tag, int since = 0)
    {
        // Up to 100 polls 200 ms apart, about 20 seconds, before a TimeoutException.
        for (var i = 0; i < 100; i++)
        {
            // Only alerts newer than since that contain the tag count, taken newest first, so
            // messages left by other runs or tests are not picked up.
            var message = await Db.ScalarAsync<string>(
                "SELECT message FROM a_alert WHERE alertid > @a AND message LIKE '%' || @t || '%' ORDER BY alertid DESC LIMIT 1", ("a", since), ("t", tag));
            if (message is not null) return message;
            await Task.Delay(200);
        }
        throw new TimeoutException("No alert for " + tag);
    }

    [Fact]
    public async Task M365_csv_files_upload_show_status_and_domains_process_with_a_domain_filter_and_clear_it()
    {
        // Eight hex characters of a new Guid make the plan names and domains unique to this run,
        // so rows from earlier runs don't match.
        var tag = Guid.NewGuid().ToString("N")[..8];
        await Db.GrantAsync(Admin, 5);
        // The stored import run id is emptied so the uploads below are not added to a run stored
        // earlier.
        await Db.ExecAsync("SELECT setglobalproperty('M365Csv-ImportRunId', '')");
        await Db.ExecAsync("""
            INSERT INTO a_o365servicesfrendlynames (product_display_name, string_id, guid) VALUES
            ('Plan A ' || @t, 'PLANA_' || @t, gen_random_uuid()::text), ('Plan B ' || @t, 'PLANB_' || @t, gen_random_uuid()::text)
            """, ("t", tag));
        await PipeAsync("Connector", "M365 pipe " + tag, "SELECT count(*) FROM o365_users");
        using var api = new ApiHost();
        var http = api.As(Admin);
        string a = $"a-{tag}.test", b = $"b-{tag}.test";

        // Every file has two data rows, so each upload reports rowCount 2. Ann's license cell is a
        // quoted field holding two plans on separate lines, which makes three license entries in
        // all (Ann 2, Bob 1).
        var files = new Dictionary<string, string>
        {
            ["subscribedSkus"] = $"Product title,Total licenses,Assigned licenses\nPlan A {tag},10,2\nPlan B {tag},5,1\n",
            ["users"] = $"User principal name,Display name,Licenses\nann@{a},Ann,\"Plan A {tag}\nPlan B {tag}\"\nbob@{b},Bob,Plan A {tag}\n",
            ["activeUserDetail"] = $"Report Refresh Date,User Principal Name,Display Name,Is Deleted,Teams Last Activity Date\n2024-06-30,ann@{a},Ann,False,2024-06-29\n2024-06-30,bob@{b},Bob,False,\n",
            ["appUserDetail"] = $"Report Refresh Date,User Principal Name,Last Activity Date,Windows,Outlook\n2024-06-30,ann@{a},2024-06-28,Yes,No\n2024-06-30,bob@{b},2024-06-27,No,Yes\n",
        };
        string? runId = null;
        foreach (var (endpoint, text) in files)
        {
            var up = await http.PostAsync($"/Connector/csv/{endpoint}", Csv(text));
            var body = JsonNode.Parse(await up.Content.ReadAsStringAsync())!;
            Assert.True(up.IsSuccessStatusCode, body.ToJsonString());
            Assert.Equal(2, (int)body["rowCount"]!);
            // Each upload answers with the current import run id. The last one is kept to query
            // the loaded rows.
            runId = (string)body["importRunId"]!;
        }

        var status = JsonNode.Parse(await http.GetStringAsync("/Connector/csv/status"))!;
        Assert.True((bool)status["canProcess"]!);
        // licenseDetails has no upload of its own here. Its 3 rows match the license cells of the
        // users file (2 + 1).
        Assert.Equal(3, status["endpoints"]!.AsArray().Single(e => (string)e!["endpoint"]! == "licenseDetails")!["rowCount"]!.GetValue<int>());

        var domains = JsonNode.Parse(await http.GetStringAsync("/Connector/csv/domains"))!["domains"]!.AsArray();
        Assert.Equal(new[] { a, b }, domains.Select(d => (string)d!["value"]!).Order());

        // The filter is sent upper-case, so matching it to a must ignore case. saveFilter keeps it
        // for the later domains calls. The route answers 202 with a tracker id, which differs from
        // the import run id.
        var started = await http.PostAsJsonAsync("/Connector/csv/process", new { domains = new[] { a.ToUpperInvariant() }, saveFilter = true });
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        var trackerId = (string)JsonNode.Parse(await started.Content.ReadAsStringAsync())!["runId"]!;

        // Only ann's domain was chosen, hence 1 of 2 users loaded.
        Assert.Equal($"Done — files processed and the M365 pipe {tag} pipe completed. Only the users of the 1 chosen domain(s) were loaded: 1 of 2.", await AlertAsync(tag));
        var run = JsonNode.Parse(await http.GetStringAsync($"/files/import-runs/{trackerId}"))!;
        Assert.Equal("succeeded", (string)run["status"]!);
        Assert.Equal(6, run["steps"]!.AsArray().Count(s => (string)s!["status"]! == "succeeded"));
        // Bob is filtered out, leaving one user row in the import run, while Ann keeps both her
        // license rows.
        Assert.Equal(1L, await Db.ScalarAsync<long>("SELECT count(*) FROM o365_users WHERE runid = @r::uuid", ("r", runId)));
        Assert.Equal(2L, await Db.ScalarAsync<long>("SELECT count(*) FROM o365_licensedetails WHERE runid = @r::uuid AND msid = @u", ("r", runId), ("u", $"ann@{a}")));
        Assert.False((bool)JsonNode.Parse(await http.GetStringAsync("/Connector/csv/status"))!["canProcess"]!);

        // Clearing the saved filter reports removed, after which the domains route returns no
        // savedFilter.
        var cleared = JsonNode.Parse(await (await http.DeleteAsync("/Connector/csv/domains/saved")).Content.ReadAsStringAsync())!;
        Assert.True((bool)cleared["removed"]!);
        Assert.Null(JsonNode.Parse(await http.GetStringAsync("/Connector/csv/domains"))!["savedFilter"]);
    }

    [Fact]
    public async Task Azure_usage_file_over_two_months_loads_then_is_processed()
    {
        // A fresh subscription id keeps this test's rows apart from others in azure_monthlyusage.
        var sub = Guid.NewGuid().ToString();
        await Db.GrantAsync(Admin, 5);
        await PipeAsync("ConnectorAzure", "Azure pipe " + sub, "SELECT count(*) FROM azure_monthlyusage");
        using var api = new ApiHost();
        var since = await LastAlertAsync();
        // The last row has an empty SubscriptionId and is skipped. The two slash-dated rows are
        // read month first and fall in one month, and the third falls in the next, giving 3 rows
        // over 2 months.
        var csv = $"""
            SubscriptionId,Date,ResourceId,MeterCategory,Quantity,CostInBillingCurrency
            {sub},05/03/2024,/vm1,Virtual Machines,24,10.5
            {sub},05/04/2024,/vm1,Virtual Machines,24,10.25
            {sub},2024-06-01,/vm1,Virtual Machines,24,11
            ,2024-06-02,/vm1,Virtual Machines,24,11
            """;

        var res = await api.As(Admin).PostAsync("/Connector/azure/usage", Csv(csv, "usage.csv"));
        Assert.Equal(HttpStatusCode.Accepted, res.StatusCode);
        var body = JsonNode.Parse(await res.Content.ReadAsStringAsync())!;
        // The upload answers 202 with counts at once. The alert and table rows appear after
        // background processing.
        Assert.Equal((3, 2, 1), ((int)body["rows"]!, (int)body["months"]!, (int)body["skipped"]!));

        Assert.Equal("3 cost row(s) loaded for 2 subscription month(s). The Azure findings are up to date.", await AlertAsync("3 cost row(s)", since));
        // The first month's two rows become one monthly row: 10.5 + 10.25 = 20.75 over days = 2.
        Assert.Equal(20.75, await Db.ScalarAsync<double>(
            "SELECT cost FROM azure_monthlyusage WHERE subscriptionid = @s AND billingperiodstartdate = '2024-05-01' AND days = 2", ("s", sub)));
        Assert.Equal(2L, await Db.ScalarAsync<long>("SELECT count(*) FROM azure_monthlyusage WHERE subscriptionid = @s", ("s", sub)));
    }

    /// <summary>
    /// mailboxes is not an accepted endpoint and an empty users file has no rows, so both give 400.
    /// Role 4 is refused the upload with 403 whatever the file holds.
    /// </summary>
    [Theory]
    [InlineData(5, "mailboxes", "UPN\nx@y.test\n", HttpStatusCode.BadRequest)]
    [InlineData(5, "users", "", HttpStatusCode.BadRequest)]
    [InlineData(4, "users", "UPN\nx@y.test\n", HttpStatusCode.Forbidden)]
    public async Task Csv_upload_refuses_an_unknown_endpoint_an_empty_file_and_an_editor(int role, string endpoint, string csv, HttpStatusCode expected)
    {
        var user = $"conn_role{role}";
        await Db.GrantAsync(user, role);
        using var api = new ApiHost();
        var res = await api.As(user).PostAsync($"/Connector/csv/{endpoint}", Csv(csv));
        Assert.Equal(expected, res.StatusCode);
    }

    // ---- Azure syncs through IM365GraphClient against the ARM stand-in (two items a page)

    private static readonly string[] ListPaths =
    {
        "providers/Microsoft.Advisor/recommendations", "providers/Microsoft.Compute/disks", "providers/Microsoft.Compute/snapshots",
        "providers/Microsoft.Network/networkInterfaces", "providers/Microsoft.Network/publicIPAddresses",
        "providers/Microsoft.Security/secureScores", "providers/Microsoft.Security/alerts", "providers/Microsoft.Security/assessments",
        "providers/Microsoft.Compute/virtualMachines", "resources",
    };

    /// <summary>A folder listing <paramref name="listed"/> subscriptions, with data for <paramref name="present"/> only:
    /// two items an endpoint, three resources (two pages), and cost rows of which three resources (two pages) fall in the window.</summary>
    private static string ArmFolder(string[] listed, string[] present)
    {
        // Each call makes its own temporary folder, so tests don't share files.
        var dir = Directory.CreateTempSubdirectory("arm-").FullName;
        void Write(string rel, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, rel))!);
            File.WriteAllText(Path.Combine(dir, rel), JsonSerializer.Serialize(data));
        }
        // Every listed subscription appears in this list, but only present ones get data files.
        // The error test relies on a listed subscription without files.
        Write("subscriptions.json", listed.Select(s => new { subscriptionId = s }));
        foreach (var sub in present)
        {
            foreach (var p in ListPaths)
                Write($"subscriptions/{sub}/{p}.json", Enumerable.Range(1, p == "resources" ? 3 : 2).Select(i => new { id = $"/{sub}/{p}/{i}", name = $"n{i}" }));
            // Two days back keeps these rows inside the cost window, and the 90-day row falls
            // outside it.
            var day = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd");
            // The four in-window rows cover three resources: /r1 twice (1.5 + 2.0 = 3.5), /r2 and
            // /r4. So the cost sync stages 3 rows per subscription.
            Write($"subscriptions/{sub}/costs.json", new object[]
            {
                new { date = day, cost = 1.5, resourceId = "/r1", resourceType = "vm" },
                new { date = day, cost = 2.0, resourceId = "/r1", resourceType = "vm" },
                new { date = day, cost = 4.0, resourceId = "/r2", resourceType = "disk" },
                new { date = day, cost = 0.5, resourceId = "/r4", resourceType = "ip" },
                new { date = DateTime.UtcNow.AddDays(-90).ToString("yyyy-MM-dd"), cost = 9.0, resourceId = "/r3", resourceType = "vm" },
            });
        }
        return dir;
    }

    /// <summary>Runs <paramref name="act"/> on a scope of the web API pointed at a stand-in over <paramref name="folder"/>,
    /// with azureSubscriptions staged for a new run.</summary>
    private static async Task WithSyncsAsync(string folder, string[] subs, Func<IServiceProvider, Guid, Task> act)
    {
        await using var arm = await AzureArmStandIn.StartAsync(folder, pageSize: 2);
        using var api = new ApiHost().WithWebHostBuilder(b => b.UseSetting("AzureArm:BaseAddress", arm.BaseAddress));
        using var scope = api.Services.CreateScope();
        var runId = Guid.NewGuid();
        // Emptied so a SubscriptionID set by another test doesn't carry into this run.
        await Db.ExecAsync("SELECT setglobalproperty('SubscriptionID', '')");
        // Staging azureSubscriptions under runId gives the syncs their subscription list for this
        // run.
        await scope.ServiceProvider.GetRequiredService<IM365StagingRepository>().InsertGraphJsonAsync(
            runId, "azureSubscriptions", JsonSerializer.Serialize(subs.Select(s => new { subscriptionId = s })));
        await act(scope.ServiceProvider, runId);
    }

    [Fact]
    public async Task Each_azure_sync_stages_its_endpoint_from_the_stand_in_with_the_paged_endpoint_whole()
    {
        string[] subs = [Guid.NewGuid().ToString(), Guid.NewGuid().ToString()];
        await WithSyncsAsync(ArmFolder(subs, subs), subs, async (sp, runId) =>
        {
            var repo = sp.GetRequiredService<IM365StagingRepository>();
            var syncs = sp.GetServices<IGraphEndpointSync>().ToList();
            Assert.Equal(12, syncs.Count);
            foreach (var sync in syncs)
            {
                var count = await sync.SyncAsync(runId, "token");
                // Per subscription, resources has 3 items and costs groups into 3 resources, while
                // the others have 2. Over two subscriptions that gives 6 and 4. The count must
                // also equal the staged array's length, so every page was kept.
                Assert.True(count == (sync.Endpoint is "azureResources" or "azureCosts" ? 6 : 4), $"{sync.Endpoint}: {count}");
                Assert.Equal(count, JsonNode.Parse((await repo.GetGraphJsonAsync(runId, sync.Endpoint))!)!.AsArray().Count);
            }
            var costs = JsonNode.Parse((await repo.GetGraphJsonAsync(runId, "azureCosts"))!)!.AsArray();
            // /r1's two in-window rows are summed into one row of 3.5.
            Assert.Equal(3.5m, costs.Where(c => (string)c!["resourceId"]! == "/r1").Select(c => (decimal)c!["cost"]!).First());
        });
    }

    [Fact]
    public async Task A_subscription_answered_with_an_error_is_skipped_per_subscription_and_fails_the_assessments()
    {
        string[] subs = [Guid.NewGuid().ToString(), Guid.NewGuid().ToString()];
        await WithSyncsAsync(ArmFolder(subs, subs[..1]), subs, async (sp, runId) =>
        {
            var syncs = sp.GetServices<IGraphEndpointSync>().ToDictionary(s => s.Endpoint);
            // The VM and cost syncs skip the failing subscription and return only the first one's
            // 2 VMs and 3 cost rows. The assessments sync lets the 404 through, with
            // SubscriptionNotFound in its message.
            Assert.Equal(2, await syncs["azureVms"].SyncAsync(runId, "token"));
            Assert.Equal(3, await syncs["azureCosts"].SyncAsync(runId, "token"));
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => syncs["defenderForCloudAssessments"].SyncAsync(runId, "token"));
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            Assert.Contains("SubscriptionNotFound", ex.Message);
        });
    }
}
