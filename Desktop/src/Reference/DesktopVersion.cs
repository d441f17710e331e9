using System.Reflection;

namespace GALLANIX.Desktop.Reference;

/// <summary>
/// Where the desktop app is in the world - which version it is running and whether the
/// update hub has a newer one.
/// </summary>
internal static class DesktopVersion
{
    // One shared client; the proxy the app uses is read per request.
    private static readonly HttpClient Http = new(Net.DesktopProxy.CreateHandler())
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>
    /// The assembly's informational version without any build metadata after '+', or the
    /// assembly version when there is no informational version.
    /// </summary>
    public static string Current()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        // "0.0.0" when neither attribute nor assembly version is present. Any parsable manifest
        // version is newer than that.
        if (info is null)
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

        // Build metadata after '+' is cut so the result compares with manifest versions:
        // "3.4.1+abc123" gives "3.4.1".
        var plus = info.IndexOf('+');
        return plus >= 0 ? info[..plus] : info;
    }

    /// <summary>
    /// The LATEST manifest of a channel: the version it names, plus the file of its first build.
    ///
    /// Returns null on any failure - the manifest is reporting, not gating, and a caller
    /// that cannot tell cannot say "available" either way.
    /// </summary>
    public static async Task<(string version, string? file)?> LatestAsync(
        string hubUrl, string channel, CancellationToken ct,
        Func<HttpRequestMessage, Task<bool>>? authorise = null)
    {
        channel = Application.Release.ReleaseLine.Channel(channel, "desktop");

        try
        {
            // The URL has the form "{hub}/releases/{channel}/latest/manifest.json". The hub is
            // expected without a trailing slash, which callers trim.
            using var req = new HttpRequestMessage(HttpMethod.Get,
                hubUrl + "/releases/" + channel + "/latest/manifest.json");

            // An optional authoriser decorates the request; when it declines, nothing is asked.
            if (authorise is not null && !await authorise(req))
                return null;

            // Both the caller's token and the client's 15-second timeout apply here. Either one
            // ends in the catch below and returns null.
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = System.Text.Json.JsonDocument.Parse(body);

            var root = doc.RootElement;
            // A missing or null "version" gives "", never null.
            var manifestVersion = root.TryGetProperty("version", out var v)
                ? v.GetString() ?? ""
                : "";

            // The file comes from the first entry of "build", when there is one.
            string? file = null;
            // Each test guards the next one: indexing build[0] is only reached on a non-empty
            // array.
            if (root.TryGetProperty("build", out var build) &&
                build.ValueKind == System.Text.Json.JsonValueKind.Array &&
                build.GetArrayLength() > 0 &&
                build[0].TryGetProperty("file", out var f))
                file = f.GetString();

            return (manifestVersion, file);
        }
        catch
        {
            // The bare catch also takes cancellation and malformed JSON, so this method never
            // throws.
            return null;
        }
    }

    /// <summary>Whether <paramref name="manifest" /> names something newer than <paramref name="current" />.</summary>
    public static bool IsNewer(string manifest, string current)
    {
        // Comparison is numeric, so "3.10" is newer than "3.9", which a string comparison would
        // get wrong.
        if (TryParseVer(manifest, out var manifestVersion) && TryParseVer(current, out var currentVersion))
            return manifestVersion > currentVersion;

        // A version that has stopped parsing should not make the page stop working. Any
        // difference is then "something is available" rather than a guess either way.
        return !string.Equals(manifest, current, StringComparison.OrdinalIgnoreCase);
    }

    // Reads the leading numeric part: "v3.25.220-rc.1" is 3.25.220, and "3" is 3.0.
    private static bool TryParseVer(string s, out Version v)
    {
        v = new Version(0, 0);

        // A prerelease tag is dropped, so "3.25.220-rc.1" and "3.25.220" compare equal and neither
        // is newer.
        var digits = new string((s ?? "").TrimStart('v', 'V')
            .TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');

        if (digits.Length == 0)
            return false;

        // Version.TryParse needs at least two components, so "3" becomes "3.0".
        if (!digits.Contains('.'))
            digits += ".0";

        // Still fails on an empty component such as "1..2" or on more than four components. That
        // case falls back to the string comparison.
        return Version.TryParse(digits, out v);
    }
}
