/*
 * Runs the desktop host end to end. Each test writes release manifests into a temporary feed
 * folder, starts HubFeedStandIn or LicenceServerStandIn where needed, and builds a
 * WebApplicationFactory through Desktop with settings that override configuration. It then checks
 * HTTP replies, resolved services and database rows. The constructor points XDG_DATA_HOME at a
 * fresh temporary profile, and Dispose restores the earlier value and deletes both folders, so
 * each test starts with an empty install identity. Database tests key their rows by a random site
 * reference or version, and finally blocks delete or reset what they wrote.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Application.Dtos;
using Application.ServiceInterfaces;
using GALLANIX.Desktop.Auth;
using GALLANIX.Desktop.Identity;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Stubs.HubFeed;
using Stubs.LicenceServer;
using Tests.Support;
using static Tests.Support.Responses;

namespace Tests;

/// <summary>
/// The Desktop program's own jobs: updates through the hub feed stand-in, the recorded release, the
/// licence heartbeat against the refusing licence server, the registration rule, and a shared
/// controller under the Desktop scheme. The install identity lives under the user's profile, which
/// XDG_DATA_HOME points at a fresh folder for each test.
/// </summary>
public sealed class DesktopTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this reads the value before it is
    /// overwritten. Null means the variable was unset, and passing null back in Dispose removes it
    /// again.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own profile
    /// and feed folders.
    /// </summary>
    private readonly string _profile = Directory.CreateTempSubdirectory().FullName;
    private readonly string _feed = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// This is set before any host is built, so the install identity of every host in the test
    /// resolves under _profile.
    /// </summary>
    public DesktopTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _profile);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        // Both folders are deleted with their contents after the environment variable has been
        // restored.
        Directory.Delete(_profile, true);
        Directory.Delete(_feed, true);
    }

    /// <summary>
    /// Each call builds a separate host. UseSetting overrides configuration keys such as
    /// Updates:HubUrl for this factory only.
    /// </summary>
    private static WebApplicationFactory<DesktopEdition> Desktop(params (string Key, string Value)[] settings)
        => new DesktopHost().WithWebHostBuilder(b =>
        {
            foreach (var (k, v) in settings) b.UseSetting(k, v);
        });

    /// <summary>Puts a release of <paramref name="version"/> naming <paramref name="file"/> on a channel of the feed.</summary>
    private void Release(string channel, string version, string file, byte[] bytes)
    {
        // The file name may contain subfolders, as pkg/setup-1.bin does, so the directory of the
        // full path is created rather than just the channel folder.
        var path = Path.Combine(_feed, channel, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        // The manifest is rewritten on every call, so a channel holds only the last release given.
        // For Newer() and setup.bin it reads {"version":"2.0.0","build":[{"file":"setup.bin"}]}
        // when the running major version is 1.
        File.WriteAllText(Path.Combine(_feed, channel, "manifest.json"),
            JsonSerializer.Serialize(new { version, build = new[] { new { file } } }));
    }

    /// <summary>
    /// Reads the host assembly's informational version and drops any build metadata after '+', so
    /// 1.4.2+a1b2 becomes 1.4.2. Single throws if the attribute is missing.
    /// </summary>
    private static string Current() => typeof(DesktopEdition).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)
        .Cast<System.Reflection.AssemblyInformationalVersionAttribute>().Single().InformationalVersion.Split('+')[0];

    /// <summary>
    /// Returns a major version one above the running build, so 1.4.2 gives 2.0.0, which always
    /// compares as newer. Version.Parse needs Current() to hold at least major.minor.
    /// </summary>
    private static string Newer() => $"{Version.Parse(Current()).Major + 1}.0.0";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Update_is_offered_only_when_the_feed_holds_a_newer_version(bool newer)
    {
        // When newer is false, the production channel holds exactly the running version, and that
        // version must not be offered.
        var version = newer ? Newer() : Current();
        Release("desktop-v2", version, "setup.bin", [1, 2, 3]);
        // Staging always holds a newer release here, yet it must still report unavailable because
        // this install cannot see staging.
        Release("desktop-staging-v2", Newer(), "setup.bin", [4]);
        await using var feed = await HubFeedStandIn.StartAsync(_feed);
        using var desktop = Desktop(("Updates:Enabled", "true"), ("Updates:HubUrl", feed.Url));

        var update = await JsonAsync(await desktop.CreateClient().GetAsync("/desktop/update"));

        var production = update.GetProperty("production");
        Assert.Equal(newer, production.GetProperty("available").GetBoolean());
        Assert.Equal(newer ? version : null, production.GetProperty("version").GetString());
        // The offered URL is the feed's latest/file route for the production channel, built from
        // the file name in the manifest.
        Assert.Equal(newer ? $"{feed.Url}/releases/desktop-v2/latest/file/setup.bin" : null,
            production.GetProperty("fileUrl").GetString());
        Assert.False(update.GetProperty("staging").GetProperty("available").GetBoolean());
        Assert.False(update.GetProperty("canSeeStaging").GetBoolean());
    }

    [Fact]
    public async Task Download_returns_the_bytes_of_the_file_the_manifest_names()
    {
        // The bytes are random, so the body comparison passes only if that exact file was relayed.
        var bytes = Guid.NewGuid().ToByteArray();
        Release("desktop-v2", Newer(), "pkg/setup-1.bin", bytes);
        await using var feed = await HubFeedStandIn.StartAsync(_feed);
        // Updates:Enabled is not set, and the download is still expected to succeed.
        using var desktop = Desktop(("Updates:HubUrl", feed.Url));

        var res = await desktop.CreateClient().GetAsync("/desktop/update/download");

        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal(bytes, await res.Content.ReadAsByteArrayAsync());
        // Only the last segment of pkg/setup-1.bin is expected as the attachment name. Quotes are
        // trimmed because the header value may be quoted.
        Assert.Equal("setup-1.bin", res.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
    }

    /// <summary>
    /// No account here is a developer (no hub key verifies a dev key), so the staging channel is
    /// refused before the site token and the hub are asked; any other channel or a path stepping
    /// out of latest/ is not relayed at all.
    /// </summary>
    [Theory]
    [InlineData("/desktop/update/download?channel=desktop-staging", HttpStatusCode.Forbidden)]
    [InlineData("/desktop/feed/releases/desktop-staging-v2/latest/manifest.json", HttpStatusCode.Forbidden)]
    [InlineData("/desktop/feed/releases/desktop-staging-v2/latest/file/setup.bin", HttpStatusCode.Forbidden)]
    [InlineData("/desktop/feed/releases/desktop-v2/latest/manifest.json", HttpStatusCode.NotFound)]
    [InlineData("/desktop/feed/releases/desktop-staging-v2/latest/file/a//setup.bin", HttpStatusCode.NotFound)]
    public async Task The_staging_feed_is_for_developers_only(string url, HttpStatusCode expected)
    {
        // Both channels hold a release, so a 403 or 404 comes from the host's rules and not from a
        // missing file.
        Release("desktop-v2", Newer(), "setup.bin", [1]);
        Release("desktop-staging-v2", Newer(), "setup.bin", [2]);
        await using var feed = await HubFeedStandIn.StartAsync(_feed);
        using var desktop = Desktop(("Updates:Enabled", "true"), ("Updates:HubUrl", feed.Url));

        Assert.Equal(expected, (await desktop.CreateClient().GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Content_reports_the_recorded_release_and_upgrade_error()
    {
        // A random 9.x.0 version means the assertion cannot pass on a row left over from an
        // earlier run.
        var v = $"9.{Random.Shared.Next(1000, 9999)}.0";
        // One batch upserts the single release-state row with id 1 and sets the global
        // upgrade-error property. The @v and @e parameters feed both statements.
        await Db.ExecAsync("""
            INSERT INTO a_releasestate (id, appliedversion, appliedgitsha, appliedutc, appliedbybuild)
            VALUES (1, @v, 'abc123', '2026-01-02 03:04:05', 'desktop-test')
            ON CONFLICT (id) DO UPDATE SET appliedversion = excluded.appliedversion, appliedgitsha = excluded.appliedgitsha,
                appliedutc = excluded.appliedutc, appliedbybuild = excluded.appliedbybuild;
            SELECT setglobalproperty('DesktopContentUpgradeError', @e);
            """, ("v", v), ("e", "failed " + v));
        try
        {
            using var desktop = Desktop();
            var content = await JsonAsync(await desktop.CreateClient().GetAsync("/desktop/content"));

            Assert.Equal(v, content.GetProperty("version").GetString());
            Assert.Equal("abc123", content.GetProperty("gitsha").GetString());
            // The stored timestamp is expected back as an ISO 8601 UTC string with seven
            // fractional digits and a Z suffix.
            Assert.Equal("2026-01-02T03:04:05.0000000Z", content.GetProperty("utc").GetString());
            Assert.Equal("desktop-test", content.GetProperty("by").GetString());
            Assert.Equal("failed " + v, content.GetProperty("upgradeerror").GetString());
        }
        finally
        {
            // The upgrade-error property is cleared even when an assertion fails, so later runs do
            // not report it. The release-state row is left as written.
            await Db.ExecAsync("SELECT setglobalproperty('DesktopContentUpgradeError', '')");
        }
    }

    /// <summary>
    /// A leased licence whose signed end time passed inside its period is "not-renewed", so the
    /// heartbeat asks the licence server at start; the server refuses, and the stored row stays.
    /// </summary>
    [Fact]
    public async Task Heartbeat_renewal_at_start_is_refused_and_the_stored_licence_stays()
    {
        var site = $"desktop-{Guid.NewGuid():N}";
        // expiresUtc lies in the past while the row's period_end is thirty days ahead. That gap is
        // what makes the leased licence count as not renewed.
        var doc = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"expiresUtc":"2020-01-01T00:00:00Z","leaseDays":7}"""));
        await Db.ExecAsync("""
            INSERT INTO a_entitlement (siteref, tier, status, period_end, grace_days, updated_utc, doc, sig)
            VALUES (@s, 'professional', 'active', current_date + 30, 0, now() at time zone 'utc', @d, 'sig')
            """, ("s", site), ("d", doc));
        // Joins every column a renewal could rewrite into one string, so a single comparison shows
        // whether the row was touched.
        const string stored = "SELECT concat_ws('|', tier, status, period_end, updated_utc, doc, sig) FROM a_entitlement WHERE siteref = @s";
        var before = await Db.ScalarAsync<string>(stored, ("s", site));
        try
        {
            // The site token is written into the install identity before the host starts, so the
            // start-up heartbeat has a site to renew.
            new DesktopInstallIdentity(Path.Combine(_profile, "ClearVisibility")).SetSiteToken("token-" + site);
            await using var licence = await LicenceServerStandIn.StartAsync();
            using var desktop = Desktop(("SiteRegistration:HubUrl", licence.Url));
            // Reading Services forces the factory to build and start the host, which runs the
            // start-up heartbeat without any request.
            _ = desktop.Services;

            // Exactly one refusal at this point shows the renewal ran once during start-up.
            Assert.Equal(1, licence.Refused);
            Assert.Equal(before, await Db.ScalarAsync<string>(stored, ("s", site)));

            using var scope = desktop.Services.CreateScope();
            // Asking for checkout links makes a second call to the licence server, which is also
            // refused, and null is the expected result.
            Assert.Null(await scope.ServiceProvider.GetRequiredService<ICheckoutLinkSource>().GetLinksAsync());
            Assert.Equal(2, licence.Refused);
        }
        finally
        {
            // Removes only this test's site row, whether or not the assertions passed.
            await Db.ExecAsync("DELETE FROM a_entitlement WHERE siteref = @s", ("s", site));
        }
    }

    [Fact]
    public async Task Activation_refuses_every_document_without_a_hub_key_and_stores_nothing()
    {
        var site = $"desktop-{Guid.NewGuid():N}";
        // The $$ raw string keeps single braces as literal JSON, while {{site}} is interpolated.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"siteRef":"{{site}}","tier":"professional"}"""));
        using var desktop = Desktop();
        using var scope = desktop.Services.CreateScope();

        var result = await scope.ServiceProvider.GetRequiredService<IEntitlementService>().ActivateAsync(
            new ActivateEntitlementRequest { Document = JsonSerializer.Serialize(new { payload, sig = payload }) });

        Assert.False(result.Success);
        Assert.Contains("no signing key", result.Error);
        // No rows for the site show that activation wrote nothing before refusing.
        Assert.Equal(0, await Db.ScalarAsync<int>("SELECT count(*) FROM a_entitlement WHERE siteref = @s", ("s", site)));
    }

    /// <summary>First use is mandatory on an unregistered install until offline grace is accepted,
    /// and only while the grace days since it was first seen last.</summary>
    [Theory]
    [InlineData("7", false)]
    [InlineData("0", true)]
    public async Task Registration_is_mandatory_until_offline_grace_is_accepted_within_the_grace_days(string days, bool afterGrace)
    {
        // With GraceDays 7, accepted grace falls inside its window, so first use ends. With 0 the
        // window has already closed, so first use stays mandatory.
        using var desktop = Desktop(("Registration:GraceDays", days));
        using var scope = desktop.Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();

        // Before grace is accepted, an unregistered install reports FirstUse for the current OS
        // user.
        Assert.True((await auth.GetMeAsync(Environment.UserName, default)).FirstUse);
        scope.ServiceProvider.GetRequiredService<IDesktopInstallIdentity>().AcceptOfflineGrace();
        Assert.Equal(afterGrace, (await auth.GetMeAsync(Environment.UserName, default)).FirstUse);
    }

    [Fact]
    public async Task A_shared_controller_answers_the_local_account_under_the_Desktop_scheme()
    {
        // A unique title means the list check cannot match a bookmark from another test.
        var title = $"desktop-{Guid.NewGuid():N}";
        using var desktop = Desktop();
        var http = desktop.CreateClient();

        // The POST reply body is expected to be the new bookmark's integer id.
        var id = (await JsonAsync(await http.PostAsJsonAsync("/Bookmarks", new { title, url = "/views?CID=9" }))).GetInt32();
        var list = await JsonAsync(await http.GetAsync("/Bookmarks"));
        Assert.Contains(title, list.GetRawText());
        // Deleting by that id should return 204, which also keeps bookmarks from piling up across
        // runs.
        Assert.Equal(HttpStatusCode.NoContent, (await http.DeleteAsync($"/Bookmarks/{id}")).StatusCode);
    }
}
