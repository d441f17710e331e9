namespace Application.RepositoryInterfaces;

/// <summary>The stored settings of the active external-threat scans.</summary>
public interface IExternalThreatRepository
{
    /// <summary>The stored active-scan settings, by key (Enabled, Nuclei, PortScan, Nmap, Tls, Headers).</summary>
    Task<IReadOnlyDictionary<string, string>> GetActiveSettingsAsync(CancellationToken ct = default);

    /// <summary>The stored domains an active scan may target.</summary>
    Task<IReadOnlyList<AuthorizedDomainRow>> GetAuthorizedDomainsAsync(CancellationToken ct = default);
}

/// <summary>One stored authorized domain.</summary>
public sealed class AuthorizedDomainRow
{
    public string Domain { get; set; } = "";
}
