/*
 * Manages application groups. Nearly every member forwards its arguments unchanged to the group
 * repository. CreateFromApplicationAsync is the exception: after the repository creates and
 * commits the group, it runs a follow-up refresh. That refresh fetches the orphan-refresh event
 * ids and runs each event through the collection service in a fixed order. If all of them succeed,
 * it refreshes risk scores. The refresh writes FindingsUpdated or FindingsError onto the same
 * result object the caller gets back. A process-wide semaphore keeps one refresh running at a
 * time, and every refresh call uses CancellationToken.None.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>Application group management, incl. creating a group from
/// an application and its post-create orphan/finding/risk refresh.</summary>
public sealed class AppGroupService : IAppGroupService
{
    private readonly IAppGroupRepository _repo;
    private readonly ICollectionService _collections;
    private readonly ILogger<AppGroupService> _log;

    public AppGroupService(IAppGroupRepository repo, ICollectionService collections,
        ILogger<AppGroupService> log)
    {
        _repo = repo;
        _collections = collections;
        _log = log;
    }

    public Task<AppGroupLicencesDto> GetLicencesAsync(int appGroupId, CancellationToken ct = default)
        => _repo.GetLicencesAsync(appGroupId, ct);

    public Task DeleteLicenceAsync(int licenceId, CancellationToken ct = default)
        => _repo.DeleteLicenceAsync(licenceId, ct);

    public Task<AppGroupAutoMapDto> GetAutoMapAsync(int appGroupId, CancellationToken ct = default)
        => _repo.GetAutoMapAsync(appGroupId, ct);

    public Task<string?> AddCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req,
        CancellationToken ct = default) => _repo.AddCriteriaAsync(appGroupId, req, ct);

    public Task<AppGroupCriteriaPreviewDto> PreviewCriteriaAsync(int appGroupId, AppGroupCriteriaAddRequest req,
        CancellationToken ct = default) => _repo.PreviewCriteriaAsync(appGroupId, req, ct);

    public Task DeleteCriteriaAsync(int criteriaId, CancellationToken ct = default)
        => _repo.DeleteCriteriaAsync(criteriaId, ct);

    public Task SetCurrentApplicationAsync(int appGroupId, string applicationId, bool fixedFlag,
        CancellationToken ct = default) => _repo.SetCurrentApplicationAsync(appGroupId, applicationId, fixedFlag, ct);

    public Task<AppGroupCommitResultDto> CommitMappingAsync(int appGroupId, AppGroupCommitRequest req,
        CancellationToken ct = default) => _repo.CommitMappingAsync(appGroupId, req, ct);

    public Task<AppGroupMatchingAppsDto> GetMatchingAppsAsync(int appGroupId, int page, int pageSize, string sort,
        CancellationToken ct = default) => _repo.GetMatchingAppsAsync(appGroupId, page, pageSize, sort, ct);

    public Task<AppGroupFromApplicationStartDto?> GetFromApplicationStartAsync(string applicationId,
        CancellationToken ct = default) => _repo.GetFromApplicationStartAsync(applicationId, ct);

    public Task<AppGroupFromApplicationPreviewDto> PreviewFromApplicationAsync(AppGroupFromApplicationRequest req,
        CancellationToken ct = default) => _repo.PreviewFromApplicationAsync(req, ct);

    /// <summary>Creates a group from an application. The row work commits
    /// in the repository; this layer then looks up the orphan-list events
    /// and the finding event and runs them one after another. On success
    /// every affected app's risk score is refreshed; a refresh failure is
    /// non-fatal (the new group has already committed) — the outcome
    /// carries FindingsError.</summary>
    public async Task<AppGroupFromApplicationResultDto> CreateFromApplicationAsync(
        AppGroupFromApplicationRequest req, string author, CancellationToken ct = default)
    {
        var res = await _repo.CreateFromApplicationAsync(req, ct);
        // A non-empty Error returns the repository's result untouched, skipping both the log line
        // and the refresh.
        if (res.Error.Length > 0)
            return res;

        _log.LogInformation("App group {Id} \"{Name}\" made from application {App} by {User}: {Joined} application(s) joined, Current Mapping {Current}, {Devices} To Be device(s)",
            res.AppGroupId, res.AppGroupName, req.ApplicationId, author,
            res.Joined, res.CurrentApplication, res.ToBeDevices);

        // The refresh records its outcome on res itself, so the object returned below carries
        // FindingsUpdated or FindingsError. Failures inside its try become FindingsError instead
        // of propagating.
        await RefreshAfterCreateAsync(res, author);
        return res;
    }

    /// <remarks>Sequential across calls within the process: two
    /// near-simultaneous creates must not interleave their event runs and
    /// result rows.</remarks>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    private async Task RefreshAfterCreateAsync(AppGroupFromApplicationResultDto res, string author)
    {
        // Teardown-immune: once the group has committed, the refresh must
        // run to completion even if the caller's connection drops mid-run.
        await RefreshGate.WaitAsync(CancellationToken.None);
        try
        {
            var events = await _repo.GetOrphanRefreshEventsAsync(CancellationToken.None);
            // All three sources must be present. An empty orphan list, an empty data-integrity
            // list or a missing finding stops the refresh before any event runs, and
            // FindingsUpdated is not set.
            if (events.OrphanList.Count == 0 || events.DataIntegrityList.Count == 0 || events.Finding is null)
            {
                _log.LogWarning("App group {Id} made, but the orphan refresh was not run: events found for RATIONALISE_Orphans {Orphans}, DATA_INTEGRITY_AppGroup - Orphans {Integrity}, setref cref:AppGroup_Orphans {Finding}",
                    res.AppGroupId, events.OrphanList.Count, events.DataIntegrityList.Count, events.Finding?.ToString() ?? "none");
                res.FindingsError = FindingsNotUpdated;
                return;
            }

            // The orphan-list events, then the finding, one at a time.
            var eventIds = events.OrphanList.Concat(events.DataIntegrityList).Append(events.Finding.Value);
            foreach (var eventId in eventIds)
            {
                var run = await _collections.RunEventLoggedAsync(eventId, "appgroup-create", author,
                    CancellationToken.None);
                // The first failing event ends the loop, and the later events and the risk refresh
                // are skipped. Events that already ran are not undone here.
                if (!run.Success)
                {
                    _log.LogWarning("App group {Id} made, but event {Event} failed: {Error}",
                        res.AppGroupId, eventId, run.Error);
                    res.FindingsError = FindingsNotUpdated;
                    return;
                }
            }

            // Risk scores refresh only after every event has succeeded; the returned value is only
            // written to the log.
            var changed = await _repo.RefreshRiskAsync(res.AppGroupId, CancellationToken.None);
            _log.LogInformation("App group {Id}: orphan lists and finding updated; {Changed}",
                res.AppGroupId, changed);
            res.FindingsUpdated = true;
        }
        catch (Exception ex)
        {
            // Any exception from the event lookup, an event run or the risk refresh lands here and
            // gives the same FindingsError as the explicit failure paths.
            _log.LogWarning(ex, "App group {Id} made, but the orphan lists, finding and risk scores were not updated",
                res.AppGroupId);
            res.FindingsError = FindingsNotUpdated;
        }
        finally
        {
            // Runs on every path once the wait has completed, including the early returns, so the
            // next create's refresh can proceed.
            RefreshGate.Release();
        }
    }

    /// <summary>
    /// The single message placed in FindingsError on every failure path of the refresh.
    /// </summary>
    public const string FindingsNotUpdated =
        "The orphan lists and risk scores could not be updated just now. They catch up at the next daily check.";
}
