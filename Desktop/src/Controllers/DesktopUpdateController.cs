/*
 * Serves the /desktop endpoints. They report whether a newer desktop build exists on a configured
 * hub, stream a release file or staging feed item through this host, and report the release state
 * recorded in the database. Staging access needs IsDeveloperAsync, which reads IsActor from
 * IAuthService.GetMeAsync. Hub requests on the staging channel are authorised by StagingFeed using
 * the install identity and database. Downloads and relays read only headers first and then copy
 * the hub body to the response as a stream. A single static HttpClient with the proxy handler is
 * shared by every request.
 */
using Application.Release;
using Application.ServiceInterfaces;
using GALLANIX.Desktop.Identity;
using GALLANIX.Desktop.Net;
using GALLANIX.Desktop.Reference;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Persistence;

namespace GALLANIX.Desktop.Controllers;

[ApiController]
[Route("desktop")]
public sealed class DesktopUpdateController : ControllerBase
{
    private static readonly HttpClient Http = new(DesktopProxy.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private readonly IConfiguration _cfg;
    private readonly IAuthService _auth;
    private readonly IDesktopInstallIdentity _identity;
    private readonly PgConnectionFactory _pg;

    public DesktopUpdateController(
        IConfiguration cfg,
        IAuthService auth,
        IDesktopInstallIdentity identity,
        PgConnectionFactory pg)
    {
        _cfg = cfg;
        _auth = auth;
        _identity = identity;
        _pg = pg;
    }

    [HttpGet("update")]
    public async Task<IActionResult> Update(CancellationToken ct)
    {
        var current = DesktopVersion.Current();
        var section = _cfg.GetSection("Updates");
        // A missing Enabled key means updates are off.
        var enabled = section.GetValue<bool?>("Enabled") ?? false;
        // Trailing slashes are dropped so later "/releases/..." joins don't double them; for
        // example, "hub/" becomes "hub".
        var hubUrl = section.GetValue<string>("HubUrl")?.TrimEnd('/');

        // Computed before the enabled check so the response always says whether staging is
        // visible.
        var canSeeStaging = await IsDeveloperAsync(ct);

        // With updates off or no hub, both channels report no update and no network call is made.
        if (!enabled || string.IsNullOrWhiteSpace(hubUrl))
            return Ok(new { current, production = NoUpdate(), staging = NoUpdate(), canSeeStaging });

        var production = await ChannelStatusAsync(hubUrl, "desktop", current, ct);
        // Non-developers never cause a staging lookup.
        var staging = canSeeStaging
            ? await ChannelStatusAsync(hubUrl, "desktop-staging", current, ct)
            : NoUpdate();

        return Ok(new { current, production, staging, canSeeStaging });
    }

    [HttpGet("update/download")]
    public async Task Download([FromQuery] string? channel, CancellationToken ct)
    {
        // Any value other than exactly "desktop-staging", null included, is treated as the
        // production channel.
        var ch = channel == "desktop-staging" ? "desktop-staging" : "desktop";

        // The developer check comes before the hub check, so a non-developer asking for staging
        // gets 403 even when no hub is configured.
        if (ch == "desktop-staging" && !await IsDeveloperAsync(ct))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var hubUrl = _cfg.GetSection("Updates").GetValue<string>("HubUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(hubUrl))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Null when no latest release is found or it names no file.
        var fileUrl = await LatestFileUrlAsync(hubUrl, ch, ct);
        if (fileUrl is null)
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        using var get = new HttpRequestMessage(HttpMethod.Get, fileUrl);
        // On production AuthoriseFor returns null and the request goes out unauthenticated.
        var authorise = AuthoriseFor(ch, ct);
        if (authorise is not null && !await authorise(get))
        {
            // The install bearer accompanies only the staging channel's files;
            // when it cannot be attached the request is refused here.
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // Only headers are awaited here; the body is streamed below instead of being buffered.
        using var upstream = await Http.SendAsync(
            get, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!upstream.IsSuccessStatusCode)
        {
            // A failing hub status is mirrored without a body.
            Response.StatusCode = (int)upstream.StatusCode;
            return;
        }

        Response.StatusCode = StatusCodes.Status200OK;
        Response.ContentType = "application/octet-stream";
        // Content-Length is passed on only when the hub reported one.
        if (upstream.Content.Headers.ContentLength is long len)
            Response.ContentLength = len;

        // The attachment name is the last segment of the hub URL's path.
        var fileName = Path.GetFileName(new Uri(fileUrl).AbsolutePath);
        Response.Headers.Append("Content-Disposition", $"attachment; filename=\"{fileName}\"");

        await using var src = await upstream.Content.ReadAsStreamAsync(ct);
        await src.CopyToAsync(Response.Body, ct);
    }

    /// <summary>
    /// The release recorded in the database: applied version, source git SHA,
    /// time and build, plus any content-upgrade error.
    /// </summary>
    [HttpGet("content")]
    public async Task<IActionResult> Content(
        [FromServices] PgConnectionFactory pg, CancellationToken ct)
    {
        // Opened per request and disposed when the action ends.
        await using var conn = pg.Create();
        await conn.OpenAsync(ct);

        const string sql = """
            SELECT appliedversion, appliedgitsha, appliedutc, appliedbybuild
              FROM a_releasestate WHERE id = 1 AND to_regclass('public.a_releasestate') IS NOT NULL
            """;
        // With no row, or no table yet (a missing table fails the query as it is planned), every tuple field is null.
        var row = await conn.ExecuteScalarAsync<bool>("SELECT to_regclass('public.a_releasestate') IS NOT NULL")
            ? await conn.QuerySingleOrDefaultAsync<(string? v, string? sha, DateTime? utc, string? by)>(sql) : default;

        // Blank or missing property text becomes null, so upgradeerror is null unless there is
        // real error text.
        var upgradeError = await conn.ExecuteScalarAsync<string>(
            "SELECT nullif(btrim(fnglobalproperty(@k)::text), '')",
            new { k = "DesktopContentUpgradeError" });

        // The stored time is marked UTC and written in round-trip "o" format, so it ends in "Z".
        return Ok(new
        {
            appliedin = DesktopVersion.Current(),
            version = row.v,
            gitsha = row.sha,
            utc = row.utc is { } u
                ? DateTime.SpecifyKind(u, DateTimeKind.Utc).ToString("o") : null,
            by = row.by,
            upgradeerror = upgradeError,
        });
    }

    /// <summary>
    /// Staging feed, relayed from the hub through this host. The request to
    /// the hub carries the install bearer and the body is returned
    /// same-origin. Developer-only.
    /// </summary>
    [HttpGet("feed/releases/{channel}/latest/manifest.json")]
    public Task FeedManifest(string channel, CancellationToken ct)
        => RelayStagingAsync(channel, "manifest.json", ct);

    /// <summary>
    /// The {**path} catch-all keeps slashes, so nested file paths reach RelayStagingAsync whole.
    /// </summary>
    [HttpGet("feed/releases/{channel}/latest/file/{**path}")]
    public Task FeedFile(string channel, string path, CancellationToken ct)
        => RelayStagingAsync(channel, "file/" + path, ct);

    /// <summary>
    /// Checks run in a fixed order before any hub traffic: channel, path segments, developer, hub
    /// configuration and authorisation.
    /// </summary>
    private async Task RelayStagingAsync(string channel, string rest, CancellationToken ct)
    {
        // Only the exact name ReleaseLine.Channel gives for staging is relayed; any other channel
        // returns 404.
        if (!string.Equals(channel, ReleaseLine.Channel("desktop-staging", "desktop"), StringComparison.Ordinal))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Empty, "." or ".." segments such as "file/a//b" or "file/../x" give 404, so the hub URL
        // built below stays under the release path.
        if (rest.Split('/').Any(s => s.Length == 0 || s == "." || s == ".."))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (!await IsDeveloperAsync(ct))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        var hubUrl = _cfg.GetSection("Updates").GetValue<string>("HubUrl")?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(hubUrl))
        {
            Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Each segment is escaped on its own while slashes stay separators; for example, "file/my
        // app.zip" becomes "file/my%20app.zip".
        using var get = new HttpRequestMessage(
            HttpMethod.Get,
            $"{hubUrl}/releases/{channel}/latest/{string.Join('/', rest.Split('/').Select(Uri.EscapeDataString))}");

        // If the install bearer cannot be attached, the request is refused before the hub is
        // contacted.
        if (!await StagingFeed.AuthoriseAsync(get, _identity, _pg, ct))
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        using var upstream = await Http.SendAsync(
            get, HttpCompletionOption.ResponseHeadersRead, ct);

        // Unlike Download, the hub status is copied before the success check, so failures are
        // mirrored as they are.
        Response.StatusCode = (int)upstream.StatusCode;
        if (!upstream.IsSuccessStatusCode) return;

        // The hub's content type is kept, falling back to octet-stream.
        Response.ContentType = upstream.Content.Headers.ContentType?.ToString()
            ?? "application/octet-stream";
        if (upstream.Content.Headers.ContentLength is long len)
            Response.ContentLength = len;

        await using var src = await upstream.Content.ReadAsStreamAsync(ct);
        await src.CopyToAsync(Response.Body, ct);
    }

    /// <summary>
    /// The authoriser a channel's `latest` is fetched with, or null when the
    /// channel is anonymous. Only on the staging channel does the install
    /// bearer accompany the lookup.
    /// </summary>
    private Func<HttpRequestMessage, Task<bool>>? AuthoriseFor(string channel, CancellationToken ct)
        => channel == "desktop-staging"
            ? req => StagingFeed.AuthoriseAsync(req, _identity, _pg, ct)
            : null;

    /// <summary>
    /// AuthoriseFor is resolved before the channel is remapped, because it compares against the
    /// literal "desktop-staging".
    /// </summary>
    private async Task<string?> LatestFileUrlAsync(string hubUrl, string channel, CancellationToken ct)
    {
        var authorise = AuthoriseFor(channel, ct);
        channel = ReleaseLine.Channel(channel, "desktop");
        var latest = await DesktopVersion.LatestAsync(hubUrl, channel, ct, authorise);
        return string.IsNullOrEmpty(latest?.file)
            ? null
            : $"{hubUrl}/releases/{channel}/latest/file/{latest.Value.file}";
    }

    /// <summary>
    /// Has the same shape as ChannelStatusAsync's result, so callers see one format either way.
    /// </summary>
    private static object NoUpdate() => new { available = false, version = (string?)null, fileUrl = (string?)null };

    private async Task<object> ChannelStatusAsync(
        string hubUrl, string channel, string current, CancellationToken ct)
    {
        var authorise = AuthoriseFor(channel, ct);
        channel = ReleaseLine.Channel(channel, "desktop");
        var latest = await DesktopVersion.LatestAsync(hubUrl, channel, ct, authorise);
        // A failed or empty lookup reads as no update.
        if (latest is null) return NoUpdate();

        var (version, path) = latest.Value;
        // The version and file link are reported only when the hub's version is newer than the
        // running one.
        var available = DesktopVersion.IsNewer(version, current);
        var fileUrl = available && !string.IsNullOrEmpty(path)
            ? $"{hubUrl}/releases/{channel}/latest/file/{path}"
            : null;
        return new { available, version = available ? version : null, fileUrl };
    }

    /// <summary>
    /// True when the current Windows account is provisioned as a developer.
    /// A lookup failure is a non-developer — fail closed.
    /// </summary>
    private async Task<bool> IsDeveloperAsync(CancellationToken ct)
    {
        // Any exception, cancellation included, reads as non-developer.
        try
        {
            // Called with no simulated keys, so only the account's stored standing counts.
            var me = await _auth.GetMeAsync(Environment.UserName, ct);
            return me.IsActor;
        }
        catch
        {
            return false;
        }
    }
}
