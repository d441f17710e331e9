using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using GALLANIX.Desktop.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GALLANIX.Desktop.Licensing;

/// <summary>
/// The desktop end of the purchase flow that ends in the portal: asks the hub for the entitlement
/// behind this install's registration and stores what comes back, on a timed tick and, when the
/// lease ran out while the app was closed, once at start-up.
/// </summary>
public sealed class DesktopLicenceHeartbeat : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguration _cfg;
    private readonly ILogger<DesktopLicenceHeartbeat> _log;

    /// <summary>
    /// Bounds the start-up renewal. It is awaited inside <c>StartAsync</c>, so while it runs
    /// the host's start waits for it; a dead hub must not hold up start-up for long.
    /// </summary>
    private static readonly TimeSpan StartupRenewalLimit = TimeSpan.FromSeconds(8);

    public DesktopLicenceHeartbeat(IServiceScopeFactory scopes, IConfiguration cfg,
        ILogger<DesktopLicenceHeartbeat> log)
    {
        _scopes = scopes;
        _cfg = cfg;
        _log = log;
    }

    /// <summary>
    /// Only the text "false", in any case, disables the heartbeat. A missing value or any other
    /// text keeps it on.
    /// </summary>
    private bool Enabled => !string.Equals(
        _cfg["Licence:HeartbeatEnabled"], "false", StringComparison.OrdinalIgnoreCase);

    // Once on start-up as well as on the tick. The tick is a timed Task.Delay, which a
    // machine shut down overnight simply cannot reach, so a lease that ran out while the
    // app was closed is renewed when the app comes up.
    //
    // Bounded by StartupRenewalLimit, because it is awaited inside StartAsync.
    public override async Task StartAsync(CancellationToken ct)
    {
        if (Enabled)
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var host = scope.ServiceProvider.GetRequiredService<IEntitlementRepository>();
                // Reading the stored status has no deadline of its own. Only the renewal below is
                // bounded.
                var current = await host.GetLicenceStatusAsync(ct);

                // Only "not-renewed" triggers a renewal at start-up. Every other status waits for
                // the timed tick.
                if (current.EndReason == "not-renewed")
                {
                    // The token is linked so host shutdown still cancels the renewal, and
                    // CancelAfter adds the 8-second ceiling.
                    using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    bounded.CancelAfter(StartupRenewalLimit);
                    var renewed = await scope.ServiceProvider.GetRequiredService<DesktopLicenceService>()
                        .RefreshAsync(force: false, bounded.Token);

                    _log.LogInformation(renewed
                        ? "Desktop licence: the lease had run out while the app was closed; renewed from the licence server at start-up."
                        : "Desktop licence: the lease had run out while the app was closed and the licence server could not renew it; starting on the free plan.");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the host's own cancellation propagates. A timeout from the bounded token
                // does not match this filter.
                throw;
            }
            catch (Exception ex)
            {
                // The belt behind the renewal's own deadline: a local database problem
                // (reading the stored status) should not stop the app starting either.
                _log.LogWarning(ex, "Desktop licence: the start-up lease check failed; the daily check will retry.");
            }
        }

        // Called after the check, so the tick loop in ExecuteAsync cannot begin until the start-up
        // renewal has finished or given up.
        await base.StartAsync(ct);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // A shutdown during this first 30-second wait ends the loop quietly.
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            // Read on each pass. While the heartbeat is disabled the loop keeps sleeping and does
            // not exit.
            if (Enabled)
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    var svc = scope.ServiceProvider.GetRequiredService<DesktopLicenceService>();
                    // force is false, so ticks do nothing for an install that holds no stored
                    // entitlement.
                    await svc.RefreshAsync(false, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Desktop licence heartbeat tick failed; will retry.");
                }
            }

            double hours = 24;
            // TryParse writes 0 on failure, overwriting the 24 above; the guard below restores it.
            // Missing or "abc" gives 24 hours, "0.5" gives 30 minutes, "-1" gives 24 hours. The
            // value is reread on every pass.
            _ = double.TryParse(_cfg["Licence:HeartbeatHours"], out hours);
            try
            {
                await Task.Delay(TimeSpan.FromHours(hours <= 0 ? 24 : hours), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
