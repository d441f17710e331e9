// STAND-IN for the hub's update and release feed, which can't be had here. A small web server on
// 127.0.0.1 that serves the manifests and files lying in the folder it is given:
//   GET /releases/{channel}/latest/manifest.json    -> {folder}/{channel}/manifest.json
//   GET /releases/{channel}/latest/file/{**path}    -> {folder}/{channel}/{path}
// A missing file or a path that would leave the channel's folder is 404. A staging channel (one whose
// name holds "staging") needs the site token and a live dev key, which this stand-in can't check and
// may not fake: it refuses every request for it (401 without a bearer and a dev key, 403 with them).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Stubs.HubFeed;

/// <summary>The hub's release feed, served from a folder.</summary>
public sealed class HubFeedStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private HubFeedStandIn(WebApplication app, string folder, string url)
    {
        _app = app;
        Folder = folder;
        Url = url;
    }

    /// <summary>The folder that holds one sub-folder per channel.</summary>
    public string Folder { get; }

    /// <summary>The base address, e.g. http://127.0.0.1:5180 (no trailing slash).</summary>
    public string Url { get; }

    /// <summary>Starts the feed on 127.0.0.1 at <paramref name="port"/> (0: any free port).</summary>
    public static async Task<HubFeedStandIn> StartAsync(string folder, int port = 0)
    {
        var root = Path.GetFullPath(folder);
        var app = StandInServer.Create(port);

        app.MapGet("/releases/{channel}/latest/manifest.json", (string channel, HttpRequest req) =>
            Serve(root, channel, "manifest.json", "application/json", req));
        app.MapGet("/releases/{channel}/latest/file/{**path}", (string channel, string path, HttpRequest req) =>
            Serve(root, channel, path, "application/octet-stream", req));

        await app.StartAsync();
        return new HubFeedStandIn(app, root, StandInServer.Address(app));
    }

    /// <summary>By hand: args are the folder and the port (default 5180); runs until stopped.</summary>
    public static async Task RunAsync(string[] args)
    {
        await using var feed = await StartAsync(args[0], args.Length > 1 ? int.Parse(args[1]) : 5180);
        Console.WriteLine($"Hub feed stand-in serving {feed.Folder} at {feed.Url}");
        await feed._app.WaitForShutdownAsync();
    }

    private static IResult Serve(string root, string channel, string rest, string contentType, HttpRequest req)
    {
        if (channel.Contains("staging", StringComparison.OrdinalIgnoreCase))
        {
            var bearer = req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);
            var devKey = !string.IsNullOrWhiteSpace(req.Headers["X-CV-Dev-Key"]);
            return Results.StatusCode(bearer && devKey ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized);
        }

        var dir = Path.GetFullPath(Path.Combine(root, channel));
        var file = Path.GetFullPath(Path.Combine(dir, rest));
        if (!dir.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || !file.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || !File.Exists(file))
            return Results.NotFound();
        return Results.File(file, contentType);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
