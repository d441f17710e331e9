/*
 * Fetches the hub's latest server release, applies its manifest through ReleaseApplier, loads each
 * reference-data part that a registered loader claims, and then upserts the applied version into a
 * one-row state table. Every request is built by Get, which adds the hub token as a bearer header
 * when there is one. Release files are addressed as root + "file/" + the escaped path. Text files
 * for the applier must match their SHA-256 before they are used, while part files are streamed to
 * disk. ExecuteAsync logs any exception that is not a shutdown cancellation, so a failed release
 * does not stop the host.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Application.Release;
using Application.ServiceInterfaces;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Persistence;

namespace Api.HostedServices;

/// <summary>
/// The release agent: fetches the latest release's manifest.json from the hub, applies it with
/// <see cref="ReleaseApplier"/>, hands each RefData part to the loader registered for it, and
/// records the applied version in a_releasestate. Runs once when the program starts; without a
/// hub it does nothing.
/// </summary>
public sealed class ReleaseAgent : BackgroundService
{
    /// <summary>The channel of the server's releases: {hub}/releases/{channel}/latest/.</summary>
    public static readonly string Channel = ReleaseLine.Channel(null, "server");

    /// <summary>
    /// This client is static, so every request of every instance shares it. A request taking longer
    /// than ten minutes is cancelled with an OperationCanceledException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// The web defaults match camelCase JSON names to the properties without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly ICveFeedCredentials _hub;
    private readonly PgConnectionFactory _pg;
    private readonly IEnumerable<IReferenceDataPackageLoader> _loaders;
    private readonly IConfiguration _cfg;
    private readonly ILogger<ReleaseAgent> _log;

    public ReleaseAgent(ICveFeedCredentials hub, PgConnectionFactory pg,
        IEnumerable<IReferenceDataPackageLoader> loaders, IConfiguration cfg, ILogger<ReleaseAgent> log)
    {
        _hub = hub;
        _pg = pg;
        _loaders = loaders;
        _cfg = cfg;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A timeout reaches this point as an OperationCanceledException while stoppingToken is not
        // cancelled, so it falls through to the logging catch rather than being swallowed.
        try { await ApplyLatestAsync(stoppingToken); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex) { _log.LogError(ex, "Release agent: the release could not be applied."); }
    }

    /// <summary>
    /// Fetches and applies the hub's latest release. True when it applied without a failure and
    /// its version was recorded; false when there is no hub, no release, or something failed.
    /// </summary>
    public async Task<bool> ApplyLatestAsync(CancellationToken ct)
    {
        var hub = _hub.HubUrl;
        // Without a hub nothing is fetched and nothing is logged.
        if (string.IsNullOrWhiteSpace(hub)) return false;
        var root = $"{hub}/releases/{Channel}/latest/";

        using var res = await Http.SendAsync(Get(root + "manifest.json"), ct);
        if (!res.IsSuccessStatusCode)
        {
            _log.LogWarning("Release agent: the hub has no release manifest ({Status}).", (int)res.StatusCode);
            return false;
        }
        // A body of JSON null throws here, and ExecuteAsync logs it.
        var m = JsonSerializer.Deserialize<ReleaseManifest>(await res.Content.ReadAsStringAsync(ct), Json)
            ?? throw new InvalidOperationException("the release manifest is empty");

        // The applier reads each file through FetchTextAsync under this release's root, where null
        // means the fetch failed or the hash differed. SupersedeApply is false when the setting is
        // absent.
        var applier = new ReleaseApplier(_log, _pg, (file, hash, c) => FetchTextAsync(root, file, hash, c),
            _cfg.GetValue<bool>("ReleaseAgent:SupersedeApply"));
        var r = await applier.ApplyAsync(m, ct);
        _log.LogInformation("Release agent: {Version} applied: {Created} table(s) created, {Code} object(s), {Data} data file(s), {Retired} column(s) retired, {Failed} failure(s).",
            m.Version, r.TablesCreated, r.CodeApplied, r.DataApplied, r.RetiredColumns, r.ObjFailed + r.DataFailed);

        var partsOk = true;
        // Parts are handled one at a time. A failing part is logged and the loop goes on, but the
        // release is then left unrecorded.
        foreach (var part in m.RefData ?? new())
        {
            // Only parts that have a loader here are taken.
            var loader = _loaders.FirstOrDefault(l => string.Equals(l.Part, part.Part, StringComparison.OrdinalIgnoreCase));
            // A part with no loader or no manifest path is skipped and does not count as a
            // failure.
            if (loader is null || string.IsNullOrEmpty(part.Manifest)) continue;
            try
            {
                // The part's files lie beside its manifest.
                var dir = part.Manifest.Contains('/') ? part.Manifest[..(part.Manifest.LastIndexOf('/') + 1)] : "";
                using var partRes = await Http.SendAsync(Get(root + "file/" + Escape(part.Manifest)), ct);
                partRes.EnsureSuccessStatusCode();
                var partManifest = JsonSerializer.Deserialize<RefDataPartManifest>(await partRes.Content.ReadAsStringAsync(ct), Json)
                    ?? throw new InvalidOperationException($"the {part.Part} manifest is empty");
                // A refusal from the loader is only logged and does not count as a failure.
                var check = await loader.CheckPackageAsync(partManifest, ct);
                if (!check.Apply)
                {
                    _log.LogInformation("Release agent: {Part} not loaded: {Reason}.", part.Part, check.Reason);
                    continue;
                }
                // The loader names each file and its destination; the file is fetched relative to
                // the part manifest's directory.
                var summary = await loader.ApplyPackageAsync(partManifest, (file, dest, c) => FetchToFileAsync(root + "file/" + Escape(dir + file), dest, c), ct);
                _log.LogInformation("Release agent: {Summary}", summary);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                partsOk = false;
                _log.LogError(ex, "Release agent: reference data part {Part} failed.", part.Part);
            }
        }

        // A release with a failure is not recorded, so the next start applies it again.
        if (r.AnyFailure || !partsOk) return false;
        // The row with id 1 is inserted or overwritten, so the table holds a single current state.
        // appliedbybuild is this assembly's informational version, or null when the assembly has
        // none.
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO a_releasestate (id, appliedversion, appliedgitsha, appliedutc, appliedbybuild)
            VALUES (1, @v, @sha, now() AT TIME ZONE 'UTC', @by)
            ON CONFLICT (id) DO UPDATE SET appliedversion = excluded.appliedversion, appliedgitsha = excluded.appliedgitsha,
                appliedutc = excluded.appliedutc, appliedbybuild = excluded.appliedbybuild
            """, new
        {
            v = m.Version, sha = m.GitSha,
            by = typeof(ReleaseAgent).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
        }, cancellationToken: ct));
        return true;
    }

    /// <summary>The file's text, or null when it cannot be fetched or its SHA-256 is not the manifest's.</summary>
    private async Task<string?> FetchTextAsync(string root, string file, string hash, CancellationToken ct)
    {
        using var res = await Http.SendAsync(Get(root + "file/" + Escape(file)), ct);
        // A failed status returns null instead of throwing.
        if (!res.IsSuccessStatusCode) return null;
        var bytes = await res.Content.ReadAsByteArrayAsync(ct);
        // The hex digest is compared ignoring case, so the manifest may give it in either case.
        // The bytes are decoded as UTF-8 only after they match.
        if (string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), hash, StringComparison.OrdinalIgnoreCase))
            return Encoding.UTF8.GetString(bytes);
        _log.LogWarning("Release agent: {File} does not match its manifest hash; not applied.", file);
        return null;
    }

    private async Task FetchToFileAsync(string url, string dest, CancellationToken ct)
    {
        // Reading headers only lets the body stream to disk rather than being buffered in memory.
        // A failed status throws before the file is created.
        using var res = await Http.SendAsync(Get(url), HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // File.Create replaces any existing file at dest.
        await using var fs = File.Create(dest);
        await res.Content.CopyToAsync(fs, ct);
    }

    private HttpRequestMessage Get(string url)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        var token = _hub.Token;
        // Without a token the request goes out with no Authorization header.
        if (!string.IsNullOrEmpty(token)) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        return req;
    }

    /// <summary>
    /// Each segment is escaped but the slashes are kept, so "a b/c#d" becomes "a%20b/c%23d".
    /// </summary>
    private static string Escape(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
}
