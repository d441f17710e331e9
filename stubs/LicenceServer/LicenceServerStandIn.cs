// STAND-IN for the licence server, which can't be had here. A small web server on 127.0.0.1 that
// always refuses: GET /entitlement/current and GET /checkout/links answer 401 without a bearer token
// and 403 with one, since it can vouch for no registration. It counts the requests it refused.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Stubs.LicenceServer;

/// <summary>The licence server, refusing every request.</summary>
public sealed class LicenceServerStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private int _refused;

    private LicenceServerStandIn(WebApplication app) => _app = app;

    /// <summary>The base address, e.g. http://127.0.0.1:5181 (no trailing slash).</summary>
    public string Url { get; private set; } = "";

    /// <summary>How many requests it has refused.</summary>
    public int Refused => Volatile.Read(ref _refused);

    /// <summary>Starts the server on 127.0.0.1 at <paramref name="port"/> (0: any free port).</summary>
    public static async Task<LicenceServerStandIn> StartAsync(int port = 0)
    {
        var app = StandInServer.Create(port);
        var server = new LicenceServerStandIn(app);

        app.MapGet("/entitlement/current", server.Refuse);
        app.MapGet("/checkout/links", server.Refuse);

        await app.StartAsync();
        server.Url = StandInServer.Address(app);
        return server;
    }

    /// <summary>By hand: the one arg is the port (default 5181); runs until stopped.</summary>
    public static async Task RunAsync(string[] args)
    {
        await using var server = await StartAsync(args.Length > 0 ? int.Parse(args[0]) : 5181);
        Console.WriteLine($"Licence server stand-in refusing at {server.Url}");
        await server._app.WaitForShutdownAsync();
    }

    private IResult Refuse(HttpRequest req)
    {
        Interlocked.Increment(ref _refused);
        return Results.StatusCode(req.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)
            ? StatusCodes.Status403Forbidden
            : StatusCodes.Status401Unauthorized);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
