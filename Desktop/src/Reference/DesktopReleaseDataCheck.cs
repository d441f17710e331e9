using Application.ServiceInterfaces;
using Microsoft.Extensions.Configuration;

namespace GALLANIX.Desktop.Reference;

/// <summary>
/// Answers "is there a newer version of the desktop app?" from the update hub's
/// manifest, with no side effects - the reporting check does not download, install or
/// move the install on a newer channel.
///
/// State values: blocked for an install with no update hub configured; unavailable
/// when the hub cannot be reached; available when the answer is newer than the running
/// build; current when it is not.
/// </summary>
public sealed class DesktopReleaseDataCheck : IReleaseDataCheck
{
    private readonly IConfiguration _cfg;

    public DesktopReleaseDataCheck(IConfiguration cfg) => _cfg = cfg;

    /// <summary>
    /// Never throws for a hub failure. LatestAsync returns null on any error, including
    /// cancellation, and that becomes "unavailable".
    /// </summary>
    public async Task<(string state, string detail)> CheckAsync(CancellationToken ct)
    {
        var upd = _cfg.GetSection("Updates");
        var hubUrl = upd.GetValue<string>("HubUrl")?.TrimEnd('/');
        // Only an explicit true enables the check. A missing Enabled value reads as null and
        // counts as off.
        var enabled = upd.GetValue<bool?>("Enabled") == true;

        // A machine that installed by hand has no hub and no channel, so it cannot be asked
        // whether there is anything newer. That is "no data source", not a failed check.
        if (!enabled || string.IsNullOrWhiteSpace(hubUrl))
            return ("blocked",
                "This install has no update hub configured, so it cannot check for a newer "
                + "version. Hardware models, OS lifecycle and the Microsoft 365 product list are "
                + "the ones it was installed with.");

        var current = DesktopVersion.Current();
        // No authoriser is passed, so this request carries no site token, install id or dev key.
        var latest = await DesktopVersion.LatestAsync(hubUrl, "desktop", ct);

        if (latest is null)
            return ("unavailable",
                "The update hub could not be reached. Hardware models, OS lifecycle and the "
                + "Microsoft 365 product list are unchanged.");

        if (DesktopVersion.IsNewer(latest.Value.version, current))
            return ("available",
                $"This install is on {current} and version {latest.Value.version} is available on the "
                + "System > Version page.");

        return ("current",
            $"This install is on {current} and the hub has nothing newer. Hardware models, "
            + "OS lifecycle and the Microsoft 365 product list are the ones this version shipped with.");
    }
}
