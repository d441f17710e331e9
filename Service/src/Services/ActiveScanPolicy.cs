using Application.RepositoryInterfaces;
using Microsoft.Extensions.Configuration;

namespace Service.Services;

/// <summary>What a Probe tick is allowed to do — the safety interlock.
/// <para>Source: the stored active-scan settings are the live source,
/// falling back to appsettings for keys that are absent. Domains come
/// from the stored authorized domains UNIONED with the appsettings
/// domains, so the appsettings scope is retained (the superset).</para>
///
/// <para>SNAPSHOT SEMANTICS: a tick calls LoadAsync once and the
/// accessors read THAT snapshot, so a probe analysis judges against one
/// coherent criteria state — a mid-analysis operator save takes effect
/// at the NEXT tick. A tick with no snapshot loads on demand via the
/// fallback accessors.</para></summary>
public sealed class ActiveScanPolicy
{
    private readonly IConfiguration _cfg;
    private readonly IExternalThreatRepository _repo;

    /// <summary>Tick-scoped snapshot; null until LoadAsync runs (reads
    /// then fall back to config + safety defaults).</summary>
    private Snapshot? _snap;

    public ActiveScanPolicy(IConfiguration cfg, IExternalThreatRepository repo)
    {
        _cfg = cfg;
        _repo = repo;
    }

    /// <summary>Read the criteria once for this tick. Safety values come
    /// from the stored settings (absent keys take the appsettings value,
    /// or false); the domain set is the stored rows unioned with
    /// appsettings. Never throws — an unreadable store keeps the prior
    /// snapshot, or the config fallback.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = await _repo.GetActiveSettingsAsync(ct);
            // A stored key counts as on only when its value is "true" in any case; any other
            // stored value reads as false, and only an absent key falls back to the config
            // default.
            bool storedOr(string key, bool configDefault) =>
                settings.TryGetValue(key, out var v) ? string.Equals(v, "true", StringComparison.OrdinalIgnoreCase) : configDefault;

            var rows = await _repo.GetAuthorizedDomainsAsync(ct);
            // The case-insensitive set makes a domain that is both stored and in appsettings
            // appear once.
            var domains = new HashSet<string>(ConfigDomains(), StringComparer.OrdinalIgnoreCase);
            // Stored rows are trimmed, lowercased and lose a leading dot, as config entries do.
            foreach (var d in rows) domains.Add(d.Domain.Trim().TrimStart('.').ToLowerInvariant());
            // _snap is replaced only after both store reads succeed, so a throw in either leaves
            // the previous snapshot in place.
            _snap = new Snapshot(
                Enabled: storedOr("Enabled", _cfg.GetValue<bool>("ExternalThreat:Active:Enabled")),
                Nuclei: storedOr("Nuclei", false),
                PortScan: storedOr("PortScan", _cfg.GetValue<bool>("ExternalThreat:Active:PortScan:Enabled")),
                Nmap: storedOr("Nmap", _cfg.GetValue<bool>("ExternalThreat:Active:Nmap:Enabled")),
                Tls: storedOr("Tls", false),
                Headers: storedOr("Headers", false),
                Domains: domains);
        }
        catch { /* keep the prior/fallback snapshot */ }
    }

    /// <summary>
    /// Nuclei, Tls and Headers have no appsettings key, so they stay off until a stored setting
    /// enables them. Without a snapshot this is rebuilt, and config re-read, on every access.
    /// </summary>
    private Snapshot Config => new(
        Enabled: _cfg.GetValue<bool>("ExternalThreat:Active:Enabled"),
        Nuclei: false,
        PortScan: _cfg.GetValue<bool>("ExternalThreat:Active:PortScan:Enabled"),
        Nmap: _cfg.GetValue<bool>("ExternalThreat:Active:Nmap:Enabled"),
        Tls: false,
        Headers: false,
        Domains: ConfigDomains());

    /// <summary>
    /// A missing section yields an empty set. Blank or null entries are dropped, and a leading dot
    /// is removed, so ".example.com" is held as "example.com".
    /// </summary>
    private HashSet<string> ConfigDomains() => (_cfg.GetSection("ExternalThreat:Active:AuthorizedDomains")
            .Get<string[]?>() ?? [])
        .Select(d => (d ?? "").Trim().TrimStart('.').ToLowerInvariant())
        .Where(d => d.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

    private Snapshot Snap => _snap ?? Config;

    public bool Enabled => Snap.Enabled;

    /// <summary>Each scanner additionally needs its own bit atop the
    /// master Enabled gate.</summary>
    public bool NucleiEnabled => Snap.Enabled && Snap.Nuclei;
    public bool PortScanEnabled => Snap.Enabled && Snap.PortScan;
    public bool NmapEnabled => Snap.Enabled && Snap.Nmap;
    public bool TlsEnabled => Snap.Enabled && Snap.Tls;
    public bool HeadersEnabled => Snap.Enabled && Snap.Headers;
    public IReadOnlySet<string> AuthorizedDomains => Snap.Domains;

    /// <summary>Exact domain match (target is the domain itself).</summary>
    public bool IsDomainAuthorized(string domain)
    {
        // With the master gate off, no domain is authorized, whatever the list holds.
        if (!Snap.Enabled || string.IsNullOrWhiteSpace(domain)) return false;
        // Exact match only: "a.example.com" is not authorized here even when "example.com" is
        // listed.
        return Snap.Domains.Contains(domain.Trim().ToLowerInvariant());
    }

    /// <summary>Host-based match: the host is the domain itself or a
    /// subdomain of an authorized domain.</summary>
    public bool IsHostAuthorized(string host)
    {
        if (!Snap.Enabled || string.IsNullOrWhiteSpace(host)) return false;
        var h = host.Trim().TrimStart('.').ToLowerInvariant();
        // The "." prefix stops suffix collisions: "example.com" authorizes "example.com" and
        // "a.example.com", but not "badexample.com".
        return Snap.Domains.Any(d => h == d || h.EndsWith("." + d, StringComparison.Ordinal));
    }

    private sealed record Snapshot(bool Enabled, bool Nuclei, bool PortScan, bool Nmap, bool Tls, bool Headers,
        IReadOnlySet<string> Domains);
}
