using System.Data;
using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Connector staging (stg_graphjson), run log (a_m365runlog) and global properties.</summary>
public interface IM365StagingRepository
{
    Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default);

    Task StartRunAsync(Guid runId, string endpoint, CancellationToken ct = default, string source = "connector");

    Task CompleteRunAsync(Guid runId, string endpoint, bool? success, int rowCount, string? error, CancellationToken ct = default);

    Task InsertGraphJsonAsync(Guid runId, string endpoint, string json, CancellationToken ct = default);

    Task<string?> GetGraphJsonAsync(Guid runId, string endpoint, CancellationToken ct = default);

    Task<List<ImportFilterValueDto>> GetStagedUserDomainsAsync(Guid runId, CancellationToken ct = default);

    /// <summary>Cuts the run's per-user endpoints to the domains; a non-null <paramref name="veto"/> result rolls back and throws.</summary>
    Task<List<M365DomainFilterOutcomeDto>> FilterStagedRunByDomainAsync(
        Guid runId,
        IReadOnlyCollection<string> domains,
        Func<IReadOnlyList<M365DomainFilterOutcomeDto>, string?> veto,
        CancellationToken ct = default);

    Task<int> ProcessRunAsync(Guid runId, CancellationToken ct = default, Action<string, int, int>? onProgress = null);

    Task<string> GetGlobalPropertyAsync(string name, CancellationToken ct = default);

    Task SetGlobalPropertyAsync(string name, string value, CancellationToken ct = default);

    Task<List<ConnectorEndpointStatusDto>> GetRunEndpointsAsync(Guid runId, CancellationToken ct = default);

    Task<List<O365SkuLookupDto>> GetO365SkuLookupAsync(CancellationToken ct = default);

    /// <summary>Replaces one subscription month of azure_dailyusage with <paramref name="rows"/> (columns named as the table's).</summary>
    Task ReplaceDailyUsageMonthAsync(string subscriptionId, DateTime billingPeriodStart, DataTable rows, CancellationToken ct = default);

    /// <summary>Runs azure_processdailyusage() over the loaded daily usage.</summary>
    Task ProcessAzureDailyUsageAsync(CancellationToken ct = default);
}
