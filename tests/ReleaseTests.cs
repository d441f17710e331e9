/*
 * Builds release folders on disk, serves them through HubFeedStandIn and starts the web API with
 * its ReleaseAgent pointed at that feed. It then reads the database to see what was applied. A
 * release is a manifest.json that names object scripts, data files, column retirements and
 * reference-data parts. Each entry carries a SHA-256 of its file's bytes, and a mismatch stops the
 * apply. Tests either wait for the agent's own start-up run or call ApplyLatestAsync directly.
 * Every object name carries a random suffix. The last theory runs each IIntegrityCheck against a
 * row seeded to fail it.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Api.HostedServices;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Stubs.HubFeed;
using Tests.Support;

namespace Tests;

/// <summary>The release agent against the hub feed stand-in, and the four integrity checks.</summary>
public class ReleaseTests
{
    /// <summary>Writes a release into {root}/{channel}/ and returns the manifest's version.</summary>
    private static string WriteRelease(string root, string s, bool badTableHash = false)
    {
        // Files go under root/Channel, and root is the folder the feed is started on.
        var dir = Path.Combine(root, ReleaseAgent.Channel);
        // Creates any folder the path needs and writes the bytes. It returns their SHA-256 as
        // upper-case hex, which is the hash the manifest records for that file.
        string Put(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllBytes(Path.Combine(dir, path), bytes);
            return Convert.ToHexString(SHA256.HashData(bytes));
        }
        string PutText(string path, string text) => Put(path, Encoding.UTF8.GetBytes(text));

        // The GZipStream has to be closed before gz.ToArray so the gzip trailer gets written.
        // leaveOpen keeps the MemoryStream itself open for that read.
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, true))
            z.Write(Encoding.UTF8.GetBytes($"document_id,cve_id,product_id,title,document_release\nR{s}-Jan,CVE-1,p1,one,2026-01-13T00:00:00Z\nR{s}-Feb,CVE-2,p2,two,2026-02-10T00:00:00Z\n"));
        // The msrc part's own manifest lists one table with its columns and the two documents. The
        // table entry's hash comes from the same gzip bytes that Put writes.
        var msrc = new
        {
            part = "msrc", version = "20260210-000000",
            tables = new[] { new { table = "ref_msrc_fix", rows = 2, file = "ref_msrc_fix.csv.gz", sha256 = Put("refdata/msrc/ref_msrc_fix.csv.gz", gz.ToArray()),
                columns = new[] { "document_id", "cve_id", "product_id", "title", "document_release" } } },
            documents = new Dictionary<string, DateTime> { [$"R{s}-Jan"] = new(2026, 1, 13), [$"R{s}-Feb"] = new(2026, 2, 10) },
        };
        PutText("refdata/msrc/manifest.json", JsonSerializer.Serialize(msrc));

        // This hash covers the script, which still creates oldcol. With badTableHash the manifest
        // carries a fixed string instead, so the declared hash and the file no longer agree.
        var tableHash = PutText("objects/t.sql", $"CREATE TABLE rel_t_{s} (id int PRIMARY KEY, label text, oldcol text)");
        var version = "9.0." + s;
        // The data rows still hold oldcol, while the table's declared columns are only id and
        // label. oldcol is also listed as retired since this same version, so after an apply the
        // tests expect only id and label to remain.
        PutText("manifest.json", JsonSerializer.Serialize(new
        {
            version, gitSha = "abc" + s,
            objects = new object[]
            {
                new { name = $"rel_t_{s}", type = "Table", file = "objects/t.sql", hash = badTableHash ? new string('0', 64) : tableHash, order = 1,
                      columns = new[] { new { name = "id", type = "int" }, new { name = "label", type = "text" } }, pk = new[] { "id" } },
                new { name = $"rel_v_{s}", type = "View", file = "objects/v.sql", order = 2,
                      hash = PutText("objects/v.sql", $"CREATE OR REPLACE VIEW rel_v_{s} AS SELECT id, label FROM rel_t_{s}") },
            },
            data = new[] { new { table = $"rel_t_{s}", syncMode = 10, file = "data/t.json", rows = 2,
                hash = PutText("data/t.json", """[{"id":1,"label":"one","oldcol":"x"},{"id":2,"label":"two","oldcol":"y"}]""") } },
            retirements = new[] { new { table = $"rel_t_{s}", column = "oldcol", since = version } },
            refData = new[] { new { part = "msrc", manifest = "refdata/msrc/manifest.json" } },
        }));
        return version;
    }

    /// <summary>
    /// Each call builds a new factory whose configuration points ReleaseAgent:HubUrl at the given
    /// feed.
    /// </summary>
    private static WebApplicationFactory<DI.Auth.ServerEdition> Api(string hub)
        => new ApiHost().WithWebHostBuilder(b => b.UseSetting("ReleaseAgent:HubUrl", hub));

    /// <summary>
    /// Picks the single ReleaseAgent among the host's hosted services. Reading Services also starts
    /// the host if it has not started yet.
    /// </summary>
    private static ReleaseAgent Agent(WebApplicationFactory<DI.Auth.ServerEdition> api)
        => api.Services.GetServices<IHostedService>().OfType<ReleaseAgent>().Single();

    /// <summary>
    /// Folds three reads into one string: the view's rows, the table's column names, and the msrc
    /// documents with their importedat. With suffix s it reads 1one,2two, then id,label, then the
    /// R{s}-Feb document before R{s}-Jan, since F sorts before J. Because || yields NULL when any
    /// part is NULL, a missing view or no documents gives null.
    /// </summary>
    private static Task<string?> StateAsync(string s) => Db.ScalarAsync<string>($"""
        SELECT (SELECT string_agg(id || label, ',' ORDER BY id) FROM rel_v_{s})
            || (SELECT string_agg(column_name::text, ',' ORDER BY column_name) FROM information_schema.columns WHERE table_name = 'rel_t_{s}')
            || (SELECT string_agg(document_id || importedat::text, ',' ORDER BY document_id) FROM ref_msrc_fix WHERE document_id LIKE @d)
        """, ("d", $"R{s}-%"));

    [Fact]
    public async Task The_started_agent_applies_the_release_once_and_again_changes_nothing()
    {
        // An 8-character hex suffix keeps this test's tables and document ids apart from any other
        // run.
        var s = Guid.NewGuid().ToString("N")[..8];
        var root = Directory.CreateTempSubdirectory().FullName;
        var version = WriteRelease(root, s);
        await using var feed = await HubFeedStandIn.StartAsync(root);
        using var api = Api(feed.Url);
        // Reading Services starts the host, and with it the agent's own background pass against
        // the feed.
        _ = api.Services;

        // Polls up to 120 times at 250 ms, about 30 seconds, until row 1 of a_releasestate shows
        // this version.
        for (var i = 0; i < 120 && await Db.ScalarAsync<string>("SELECT appliedversion FROM a_releasestate WHERE id = 1") != version; i++)
            await Task.Delay(250);
        Assert.Equal(version, await Db.ScalarAsync<string>("SELECT appliedversion FROM a_releasestate WHERE id = 1"));
        var state = await StateAsync(s);
        // The view holds both rows, oldcol has been dropped, and both documents were imported.
        Assert.StartsWith("1one,2two" + "id,label" + $"R{s}-Feb", state);
        Assert.Contains($"R{s}-Jan", state);

        // A second apply reports true yet leaves the state string unchanged, importedat included,
        // so nothing is imported again.
        Assert.True(await Agent(api).ApplyLatestAsync(default));
        Assert.Equal(state, await StateAsync(s));
    }

    [Fact]
    public async Task A_file_whose_hash_does_not_match_is_not_applied()
    {
        var s = Guid.NewGuid().ToString("N")[..8];
        var root = Directory.CreateTempSubdirectory().FullName;
        var version = WriteRelease(root, s, badTableHash: true);
        await using var feed = await HubFeedStandIn.StartAsync(root);
        using var api = Api(feed.Url);

        // With the table file's hash not matching, the apply returns false and the table is never
        // created, so to_regclass gives null. The applied version does not move.
        Assert.False(await Agent(api).ApplyLatestAsync(default));
        Assert.Null(await Db.ScalarAsync<string>("SELECT to_regclass(@t)::text", ("t", $"rel_t_{s}")));
        Assert.NotEqual(version, await Db.ScalarAsync<string>("SELECT appliedversion FROM a_releasestate WHERE id = 1"));
    }

    /// <summary>Serves the release that <paramref name="manifest"/> writes (its argument puts a file and
    /// returns its hash), with supersede applied, and waits for the started agent to finish.</summary>
    private static async Task RunAgentAsync(Func<Func<string, string, string>, object> manifest)
    {
        // The release folder is temp/Channel and the feed serves its parent, the same layout
        // WriteRelease uses.
        var dir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, ReleaseAgent.Channel)).FullName;
        string Put(string path, string text)
        {
            File.WriteAllText(Path.Combine(dir, path), text);
            // File.WriteAllText writes UTF-8 without a byte-order mark. Hashing the UTF-8 bytes of
            // text therefore gives the hash of the file exactly as written.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
        File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(manifest(Put)));
        await using var feed = await HubFeedStandIn.StartAsync(Path.GetDirectoryName(dir)!);
        // These runs also turn on ReleaseAgent:SupersedeApply, on top of the hub URL.
        using var api = Api(feed.Url).WithWebHostBuilder(b => b.UseSetting("ReleaseAgent:SupersedeApply", "true"));
        _ = api.Services;
        // Awaits the agent's ExecuteTask, so the caller's checks run only after its start-up pass
        // has ended.
        await Agent(api).ExecuteTask!;
    }

    [Fact]
    public async Task Supersede_on_a_key_named_id_repoints_only_the_declared_references()
    {
        var s = Guid.NewGuid().ToString("N")[..8];
        // rel_r_.pref is the one reference the release declares. rel_o_ also holds 5 in its id and
        // ownerid but is not named in the release.
        await Db.ExecAsync($"""
            CREATE TABLE rel_p_{s} (id int PRIMARY KEY, code text); INSERT INTO rel_p_{s} VALUES (5, 'a');
            CREATE TABLE rel_o_{s} (id int PRIMARY KEY, ownerid int); INSERT INTO rel_o_{s} VALUES (5, 5);
            CREATE TABLE rel_r_{s} (pref int); INSERT INTO rel_r_{s} VALUES (5);
            """);
        // The release brings id -1 with the same code 'a' as the existing id 5, with supersede
        // keyed on code.
        await RunAgentAsync(put => new
        {
            version = "9.1." + s,
            data = new[] { new { table = $"rel_p_{s}", syncMode = 20, file = "p.json", rows = 1, hash = put("p.json", """[{"id":-1,"code":"a"}]"""),
                supersede = new { key = "code", refs = new[] { $"rel_r_{s}.pref" } } } },
        });

        // Only the declared column pref moves from 5 to -1. rel_o_'s id and ownerid keep 5 even
        // though one of them is a key named id.
        Assert.Equal(-1, await Db.ScalarAsync<int>($"SELECT pref FROM rel_r_{s}"));
        Assert.Equal("5,5", await Db.ScalarAsync<string>($"SELECT id || ',' || ownerid FROM rel_o_{s}"));
    }

    /// <summary>
    /// listed is how the release names the retired column, and second is row 2's old value.
    /// archived is the expected archive: each row's id followed by its value, with rows joined by
    /// commas.
    /// </summary>
    [Theory]
    [InlineData("OldCol", "'y'", "1x,2y")]   // listed with capitals, stored lower-case
    [InlineData("oldcol", "NULL", "1x,2")]   // one value, and NULL on another row
    public async Task A_retired_column_with_values_is_archived_then_dropped(string listed, string second, string archived)
    {
        var s = Guid.NewGuid().ToString("N")[..8];
        // Row 1 holds x and row 2 holds second. Through coalesce the archive therefore reads
        // 1x,2y, or 1x,2 when second is NULL.
        await Db.ExecAsync($"CREATE TABLE rel_c_{s} (id int PRIMARY KEY, oldcol text); INSERT INTO rel_c_{s} VALUES (1, 'x'), (2, {second})");
        await RunAgentAsync(put => new
        {
            version = "9.2." + s,
            objects = new[] { new { name = $"rel_c_{s}", type = "Table", file = "c.sql", order = 1, pk = new[] { "id" },
                hash = put("c.sql", $"CREATE TABLE rel_c_{s} (id int PRIMARY KEY)"), columns = new[] { new { name = "id", type = "int" } } } },
            retirements = new[] { new { table = $"rel_c_{s}", column = listed } },
        });

        // After the run the table keeps only id.
        Assert.Equal("id", await Db.ScalarAsync<string>("SELECT string_agg(column_name::text, ',') FROM information_schema.columns WHERE table_name = @t", ("t", $"rel_c_{s}")));
        // The archive table's name joins the table, the column and today's UTC date in yyyyMMdd
        // form.
        Assert.Equal(archived, await Db.ScalarAsync<string>(
            $"SELECT string_agg(id || coalesce(oldcol, ''), ',' ORDER BY id) FROM _retired_rel_c_{s}_oldcol_{DateTime.UtcNow:yyyyMMdd}"));
    }

    /// <summary>
    /// Each case gives four things: the check's Id, SQL that seeds a row carrying the random value
    /// v, whether the check may delete that row, and whether the check is resolved from DesktopHost
    /// rather than the web API.
    /// </summary>
    [Theory]
    [InlineData("cref", "INSERT INTO sys_event (description, targetcollectionref) VALUES ('release test', @v)", true, false)]
    [InlineData("cref-unique", "INSERT INTO a_collection (name, cref) VALUES ('a', @v), ('b', @v)", false, true)]
    [InlineData("classref-unique", "INSERT INTO a_collectionclass (name, classref) VALUES ('a', @v), ('b', @v)", false, false)]
    [InlineData("orphan-lookups", "INSERT INTO a_lookup (\"table\", \"column\") VALUES (@v, 'x')", true, true)]
    public async Task Each_integrity_check_reports_its_fault_and_deletes_it_where_allowed(string id, string fault, bool deletable, bool desktop)
    {
        // v is new on every run, so this row's failure is found by its Value among any others the
        // check reports.
        var v = "rel_missing_" + Guid.NewGuid().ToString("N")[..8];
        await Db.ExecAsync(fault, ("v", v));
        using IDisposable host = desktop ? new DesktopHost() : new ApiHost();
        var services = host is DesktopHost d ? d.Services : ((ApiHost)host).Services;
        using var scope = services.CreateScope();
        var check = scope.ServiceProvider.GetServices<IIntegrityCheck>().Single(c => c.Id == id);

        // The check must report this row. Both CanDelete and the result of DeleteAsync follow the
        // case's deletable flag.
        var failure = (await check.RunAsync()).Failures.First(f => f.Value == v);
        Assert.Equal(deletable, failure.CanDelete);
        Assert.Equal(deletable, await check.DeleteAsync(failure.Key));
        // After a delete the row is no longer reported. Where deletion is refused, it still is.
        Assert.Equal(!deletable, (await check.RunAsync()).Failures.Any(f => f.Value == v));
        // Removes the duplicate collections and classes seeded by the two cases whose check may
        // not delete them. The rows of the other two cases were already deleted by the check.
        await Db.ExecAsync("DELETE FROM a_collection WHERE cref = @v; DELETE FROM a_collectionclass WHERE classref = @v", ("v", v));
    }
}
