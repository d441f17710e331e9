using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;
using Service.Services.Csv;

namespace Service.Services;

/// <summary>
/// Turns the M365 usage reports an admin exports from the admin centre into the
/// same Graph shape the Graph connector stages, then hands the run to the
/// M365 processor.
///
/// Every export is stored under a fixed endpoint name into the staging table the
/// API connector fills:
/// <c>subscribedSkus</c>, <c>users</c> (which also derives
/// <c>licenseDetails</c>), <c>activeUserDetail</c>, <c>appUserDetail</c>.
///
/// Dates in these exports are locale-formatted text. `/` is ambiguous
/// day-first-or-month-first, so the whole column is read once and its most
/// decisive value (one with a component above 12) fixes the order for every
/// value in it; an admin export is a single locale, so its date columns agree.
/// </summary>
public sealed class M365CsvImportService : IM365CsvImportService
{
    /// <summary>
    /// The endpoints a domain cut narrows, and whose re-upload forgets that cut. subscribedSkus is
    /// tenant-wide and never narrowed.
    /// </summary>
    private static readonly string[] PerUserEndpoints =
        { "users", "licenseDetails", "activeUserDetail", "appUserDetail" };

    /// <summary>
    /// Web defaults (camelCase, case-insensitive names) are shared by the saved filter and the
    /// applied record, so each reads back what was written.
    /// </summary>
    private static readonly JsonSerializerOptions DomainJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Also the spelling CanonicalEndpoint maps to. All five must be staged before Generate runs,
    /// and licenseDetails is normally filled by the users upload.
    /// </summary>
    private static readonly string[] RequiredEndpoints =
        { "subscribedSkus", "users", "activeUserDetail", "appUserDetail", "licenseDetails" };

    // Where each export is found in the admin centre, so a missing file can be
    // named precisely rather than the user being left to hunt.
    private static readonly Descriptor[] Descriptors =
    {
        new("subscribedSkus", "Subscribed SKUs (licences)",
            "Your tenant's purchased licence products and their total/assigned counts.",
            "https://admin.microsoft.com/#/licenses",
            "Microsoft 365 admin center → Billing → Licenses (or Your products) → export. " +
            "Needs the product name plus total and assigned counts.",
            Derivable: false, FileName: "ProductList_<date>.csv", FileMatch: "^productlist\\d"),

        new("users", "Users",
            "Licensed users — UPN, display name and the licences assigned to each.",
            "https://admin.microsoft.com/#/users",
            "Microsoft 365 admin center → Users → Active users → Export users (CSV). " +
            "Its Licenses column also derives the Licence details file below.",
            Derivable: false, FileName: "users_<date>.csv", FileMatch: "^users\\d"),

        new("activeUserDetail", "Microsoft 365 active users Detail",
            "Per-user last activity across Exchange, OneDrive, SharePoint, Teams, etc.",
            "https://admin.microsoft.com/#/reportsUsage",
            "admin center → Reports → Usage → Microsoft 365 → Active users → Export (or Graph " +
            "getOffice365ActiveUserDetail).",
            Derivable: false, FileName: "Office365ActiveUserDetail<date>.csv", FileMatch: "^office365activeuserdetail"),

        new("appUserDetail", "Microsoft 365 Pro Plus Apps usage",
            "Per-user app/platform activity (Outlook, Word, Excel, Teams…).",
            "https://admin.microsoft.com/#/reportsUsage",
            "admin center → Reports → Usage → Microsoft 365 Apps → Export (or Graph " +
            "getM365AppUserDetail).",
            Derivable: false, FileName: "ProPlusUsageUserDetailV2<date>.csv", FileMatch: "^proplususageuserdetail"),

        new("licenseDetails", "Licence details",
            "Which SKUs each user holds — derived automatically from the Users file.",
            null,
            "No separate export needed: derived from the Users CSV's Licenses column. Upload Users to fill this in.",
            Derivable: true),
    };

    /// <summary>One admin-centre export: the endpoint it is staged under, how it is
    /// described to the user, and the file name the admin centre gives it.</summary>
    private sealed record Descriptor(string Endpoint, string Title, string Description, string? Url,
        string HowTo, bool Derivable, string? FileName = null, string? FileMatch = null);

    /// <summary>
    /// Only a leading d/m/y triple with '/', '.' or '-' is matched. An ISO value such as
    /// "2026-06-11" fails, because its first group cannot be followed by a separator, so it never
    /// votes on the order.
    /// </summary>
    private static readonly Regex NumericDate = new(@"^(\d{1,2})[/.\-](\d{1,2})[/.\-](\d{2,4})", RegexOptions.Compiled);

    /// <summary>How an admin export writes a bare day-first date ("11/06/2026").
    /// Invariant parses it month-first and turns the 11 June an admin wrote into
    /// 6 November.</summary>
    private static readonly CultureInfo DayFirstCulture = CultureInfo.GetCultureInfo("en-GB");

    private readonly IM365StagingRepository _repo;
    private readonly ILogger<M365CsvImportService> _log;

    public M365CsvImportService(IM365StagingRepository repo, ILogger<M365CsvImportService> log)
    {
        _repo = repo;
        _log = log;
    }

    /// <summary>
    /// The run id is claimed before the file is read, so a file rejected below still leaves an
    /// import open.
    /// </summary>
    public async Task<M365CsvUploadResultDto> StageCsvAsync(string endpoint, Stream csv, string fileName,
        CancellationToken ct = default)
    {
        // Unknown names throw here, before any run id or row is touched. The returned spelling
        // comes from RequiredEndpoints, so "USERS" stages as "users".
        var ep = CanonicalEndpoint(endpoint);
        var runId = await ResolveOrCreateRunIdAsync(ct);

        var (header, rows) = ReadCsv(csv);
        if (header is null || header.Length == 0)
            throw new InvalidOperationException("The uploaded file has no header row.");

        var derived = new List<string>();
        int count;

        switch (ep)
        {
            case "subscribedSkus":
            {
                // The SKU lookup is loaded only for the endpoints that resolve names to ids.
                var skus = await LoadResolverAsync(ct);
                var arr = MapSubscribedSkus(header, rows, skus);
                count = arr.Count;
                await LandAsync(runId, "subscribedSkus", arr, ct);
                break;
            }

            case "users":
            {
                var skus = await LoadResolverAsync(ct);
                var (users, licences) = MapUsers(header, rows, skus);
                count = users.Count;
                await LandAsync(runId, "users", users, ct);
                await LandAsync(runId, "licenseDetails", licences, ct);
                // The user CSV carries the licences, so it stands in for the licence report
                // a tenant can only pull through the API.
                derived.Add("licenseDetails");
                break;
            }

            case "activeUserDetail":
            {
                var arr = MapActiveUserDetail(header, rows);
                count = arr.Count;
                await LandAsync(runId, "activeUserDetail", arr, ct);
                break;
            }

            case "appUserDetail":
            {
                var arr = MapAppUserDetail(header, rows);
                count = arr.Count;
                await LandAsync(runId, "appUserDetail", arr, ct);
                break;
            }

            case "licenseDetails":
            {
                var skus = await LoadResolverAsync(ct);
                var arr = MapLicenseDetails(header, rows, skus);
                count = arr.Count;
                await LandAsync(runId, "licenseDetails", arr, ct);
                break;
            }

            default:
                throw new InvalidOperationException($"Unknown endpoint '{endpoint}'.");
        }

        // A narrowing is tied to the rows a Generate read, so re-loading any per-user
        // file puts the whole tenant back.
        if (PerUserEndpoints.Contains(ep, StringComparer.OrdinalIgnoreCase))
            await ForgetAppliedAsync(runId, derived.Append(ep), ct);

        _log.LogInformation("M365 CSV import: staged {Count} row(s) for {Endpoint} (file {File}, run {RunId}).",
            count, ep, fileName, runId);

        // Derived lists the extra endpoints this upload filled, which is licenseDetails for a
        // users upload.
        return new M365CsvUploadResultDto { Endpoint = ep, RowCount = count, Derived = derived, ImportRunId = runId.ToString() };
    }

    public async Task<M365CsvStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var dto = new M365CsvStatusDto();

        var current = await CurrentRunIdAsync(ct);
        dto.ImportRunId = current?.ToString();

        var staged = new Dictionary<string, ConnectorEndpointStatusDto>(StringComparer.OrdinalIgnoreCase);
        if (current is { } runId)
        {
            foreach (var e in await _repo.GetRunEndpointsAsync(runId, ct))
            {
                // The "process" row is the Generate step's own log, not a staged file, and only
                // completed loads count.
                if (e.Success == true && !string.Equals(e.Endpoint, "process", StringComparison.OrdinalIgnoreCase))
                    staged[e.Endpoint] = e;
            }
        }

        foreach (var d in Descriptors)
        {
            staged.TryGetValue(d.Endpoint, out var s);
            // StagedUtc prefers the finish time and falls back to the start. It stays null for an
            // endpoint that was never staged.
            dto.Endpoints.Add(new M365CsvEndpointDto
            {
                Endpoint = d.Endpoint,
                Title = d.Title,
                Description = d.Description,
                CsvSourceUrl = d.Url,
                HowTo = d.HowTo,
                Required = true,
                Derivable = d.Derivable,
                FileName = d.FileName,
                FileMatch = d.FileMatch,
                Staged = s is not null,
                RowCount = s?.RowCount ?? 0,
                StagedUtc = (s?.FinishedUtc ?? s?.StartedUtc)?.ToString("o"),
            });
        }

        // The same test ProcessAsync enforces before it starts.
        dto.CanProcess = RequiredEndpoints.All(staged.ContainsKey);
        return dto;
    }

    public Task<IReadOnlyList<string>> GetProcessStepLabelsAsync(CancellationToken ct = default) =>
        _repo.GetProcessStepLabelsAsync(ct);

    // ---------------------------------------------------------------------
    // Generate
    // ---------------------------------------------------------------------

    public async Task<M365CsvProcessResultDto> ProcessAsync(CancellationToken ct = default,
        Action<string, int, int>? onProgress = null)
    {
        var runId = await CurrentRunIdAsync(ct)
            ?? throw new InvalidOperationException(
                "No CSV import in progress — upload the report CSVs first.");

        var staged = (await _repo.GetRunEndpointsAsync(runId, ct))
            .Where(e => e.Success == true)
            .Select(e => e.Endpoint)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var missing = RequiredEndpoints.Where(e => !staged.Contains(e)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException(
                "Cannot generate the report — missing: " + string.Join(", ", missing) +
                ". Upload all required CSVs first.");

        // Logged under the "process" endpoint, which GetStatusAsync leaves out of the staged
        // files.
        await _repo.StartRunAsync(runId, "process", ct, RunLogSource);
        int sections;
        try
        {
            sections = await _repo.ProcessRunAsync(runId, ct, onProgress);
            await _repo.CompleteRunAsync(runId, "process", true, sections, null, ct);
        }
        catch (Exception ex)
        {
            // CancellationToken.None, so the failure is still recorded when ct is what stopped the
            // run; otherwise the "process" row would stay started but never completed.
            await _repo.CompleteRunAsync(runId, "process", false, 0, ex.Message, CancellationToken.None);
            // Rethrown before the run id and the applied record are cleared, so the same staged
            // files stay open and Generate can be tried again.
            throw;
        }

        // The import is over: the next generate is a Graph read.
        await _repo.SetGlobalPropertyAsync(ImportRunIdProperty, "", ct);
        // The applied scope lives in its own property, read only on a CSV run. Clearing
        // it here keeps a Graph read off a list written for files that are gone.
        await _repo.SetGlobalPropertyAsync(AppliedDomainsProperty, "", ct);

        _log.LogInformation("M365 CSV import: generated report from run {RunId} ({Sections} section(s)).",
            runId, sections);

        return new M365CsvProcessResultDto { SectionsProcessed = sections };
    }

    // ---------------------------------------------------------------------
    // Domain scope
    // ---------------------------------------------------------------------

    public async Task<M365CsvDomainsDto> GetDomainsAsync(CancellationToken ct = default)
    {
        // The saved filter is returned even when no import is open.
        var dto = new M365CsvDomainsDto { SavedFilter = await ReadSavedDomainFilterAsync(ct) };

        var runId = await CurrentRunIdAsync(ct);
        if (runId is null) return dto;

        dto.UsersStaged = (await _repo.GetRunEndpointsAsync(runId.Value, ct))
            .Any(e => e.Success == true &&
                      string.Equals(e.Endpoint, "users", StringComparison.OrdinalIgnoreCase));
        // Domains are only offered once a users file is staged, since they are read from it.
        if (!dto.UsersStaged) return dto;

        dto.Domains = await _repo.GetStagedUserDomainsAsync(runId.Value, ct);
        dto.TotalUsers = dto.Domains.Sum(d => d.Count);

        var applied = await ReadAppliedAsync(runId.Value, ct);
        // The intersection of every cut endpoint. An empty list means no cut has been applied.
        dto.AppliedDomains = NarrowestApplied(applied) ?? new();

        return dto;
    }

    public async Task<IReadOnlyList<M365DomainFilterOutcomeDto>> ApplyDomainFilterAsync(
        M365CsvProcessRequestDto request, string? savedBy, CancellationToken ct = default)
    {
        var runId = await CurrentRunIdAsync(ct)
            ?? throw new InvalidOperationException(
                "No CSV import in progress — upload the report CSVs first.");

        // Normalised here for the saved filter; the same list is what the cut uses,
        // so the record and the report can never disagree.
        var domains = NormaliseDomains(request?.Domains);

        var applied = await ReadAppliedAsync(runId, ct);
        if (AppliedRefusal(domains, applied) is { } refusal)
            throw new InvalidOperationException(refusal);

        IReadOnlyList<M365DomainFilterOutcomeDto> outcomes = Array.Empty<M365DomainFilterOutcomeDto>();
        // An empty choice means every domain: no cut is made and no record written, but
        // AppliedRefusal has already required that no cut is in place.
        if (domains.Count > 0)
        {
            // Recorded before the scope moves; a cut that is refused puts the previous
            // record back, since the refused cut left the files as they were.
            var previous = new AppliedDomains
            {
                RunId = applied.RunId,
                Endpoints = new Dictionary<string, List<string>>(applied.Endpoints, StringComparer.OrdinalIgnoreCase),
            };
            // Every per-user endpoint gets the same list, including licenseDetails.
            foreach (var endpoint in PerUserEndpoints)
                applied.Endpoints[endpoint] = [.. domains];
            applied.RunId = runId.ToString();

            // Written before the cut starts. Only an InvalidOperationException puts the previous
            // record back below; any other failure leaves the new record standing over files that
            // may already be cut.
            await WriteAppliedAsync(applied, ct);
            try
            {
                outcomes = await _repo.FilterStagedRunByDomainAsync(runId, domains, DomainFilterVeto, ct);
            }
            catch (InvalidOperationException)
            {
                // CancellationToken.None, so the restore is still written when ct caused the
                // throw.
                await WriteAppliedAsync(previous, CancellationToken.None);
                throw;
            }
            _log.LogInformation("M365 CSV import: run {RunId} cut to {Count} domain(s): {Outcomes}.",
                runId, domains.Count,
                string.Join(", ", outcomes.Select(o => $"{o.Endpoint} {o.Before}->{o.After}")));
        }

        // Saving with no domains clears the saved filter instead of storing an empty one.
        if (request?.SaveFilter ?? false)
        {
            if (domains.Count > 0)
            {
                var saved = new SavedM365DomainFilterDto
                {
                    Domains = [.. domains],
                    SavedBy = savedBy ?? "",
                    SavedUtc = DateTime.UtcNow.ToString("O"),
                };
                await _repo.SetGlobalPropertyAsync(SavedDomainFilterProperty,
                    JsonSerializer.Serialize(saved, DomainJson), ct);
            }
            else
            {
                await _repo.SetGlobalPropertyAsync(SavedDomainFilterProperty, "", ct);
            }
            _log.LogInformation("M365 CSV import: domain filter {Action} by {User} ({Count} domain(s)).",
                domains.Count > 0 ? "saved" : "cleared", savedBy, domains.Count);
        }

        return outcomes;
    }

    public async Task<bool> ClearSavedDomainFilterAsync(CancellationToken ct = default)
    {
        // A saved value that is malformed or lists no domains counts as absent and is left as it
        // is.
        var had = await ReadSavedDomainFilterAsync(ct) is not null;
        if (had)
            await _repo.SetGlobalPropertyAsync(SavedDomainFilterProperty, "", ct);
        return had;
    }

    internal static List<string> NormaliseDomains(IEnumerable<string>? domains) =>
        (domains ?? Array.Empty<string>())
            .Select(d => (d ?? "").Trim().ToLowerInvariant())
            .Distinct()
            .ToList();

    private static string? AppliedRefusal(IReadOnlyCollection<string> domains, AppliedDomains applied) =>
        AppliedRefusal(domains, applied.Endpoints);

    /// <summary>
    /// Refuses a domain choice the staged files can no longer serve: once a cut has
    /// been applied, only domains every cut endpoint still holds can be chosen, and
    /// "every domain" needs the user files uploaded again.
    /// </summary>
    internal static string? AppliedRefusal(IReadOnlyCollection<string> domains,
        IReadOnlyDictionary<string, List<string>> endpoints)
    {
        // An endpoint with an empty list was never cut and does not limit the choice.
        var cut = endpoints.Where(kv => kv.Value.Count > 0).ToList();
        if (cut.Count == 0) return null;

        // Safe to Aggregate because cut is non-empty here. Example: users [a, b] and appUserDetail
        // [b, c] give common [b].
        var common = cut.Select(kv => kv.Value).Aggregate((a, b) => a.Intersect(b).ToList());
        var shown = string.Join(", ", common.Select(d => d.Length == 0 ? "(no domain)" : d));

        // An empty choice means every domain, and a cut file can no longer supply that.
        if (domains.Count == 0)
            return "These files were already cut down to " + shown +
                   " by a Generate that did not finish, so they no longer hold every user. " +
                   "Upload the user files again to load every domain.";

        // A domain is refused if any single cut endpoint lacks it, even if the others hold it.
        // Example: users cut to [a, b] and a choice of [a, c] refuses c.
        var outside = domains.Where(d => cut.Any(kv => !kv.Value.Contains(d))).ToList();
        if (outside.Count == 0) return null;

        return $"These files were already cut down to {shown} by a Generate that did not finish. Choose from those, " +
               $"or upload the user files again to add {string.Join(", ", outside.Select(d => d.Length == 0 ? "(no domain)" : d))}.";
    }

    /// <summary>
    /// Vetoes a cut that would empty a file that had rows, naming the file so the user
    /// knows which export does not match the chosen domains.
    /// </summary>
    internal static string? DomainFilterVeto(IReadOnlyList<M365DomainFilterOutcomeDto> outcomes)
    {
        // Only the first emptied file is named. A file that already had no rows is never the
        // reason for a veto.
        var emptied = outcomes.FirstOrDefault(o => o.Before > 0 && o.After == 0);
        if (emptied is null) return null;

        var title = Descriptors.FirstOrDefault(
                d => string.Equals(d.Endpoint, emptied.Endpoint, StringComparison.OrdinalIgnoreCase))?.Title
            ?? emptied.Endpoint;

        // When names are concealed, these reports carry codes in place of UPNs, so no row matches
        // a domain.
        var hint = emptied.Endpoint is "activeUserDetail" or "appUserDetail"
            ? " If the report shows codes instead of names, a Global Administrator needs to clear Conceal user, group, and site names in all reports (Settings, Org settings, Services, Reports) before you export it again."
            : "";

        return $"None of the {emptied.Before:N0} rows of the {title} file is in the chosen domains, so nothing was changed.{hint}";
    }

    private static List<string>? NarrowestApplied(AppliedDomains applied)
    {
        var cut = applied.Endpoints.Values.Where(v => v.Count > 0).ToList();
        return cut.Count == 0 ? null : cut.Aggregate((a, b) => a.Intersect(b).ToList());
    }

    private async Task<SavedM365DomainFilterDto?> ReadSavedDomainFilterAsync(CancellationToken ct)
    {
        var raw = await _repo.GetGlobalPropertyAsync(SavedDomainFilterProperty, ct);
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            var saved = JsonSerializer.Deserialize<SavedM365DomainFilterDto>(raw, DomainJson);
            // A filter with no domains reads as no filter.
            return saved?.Domains is { Count: > 0 } ? saved : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private async Task<AppliedDomains> ReadAppliedAsync(Guid runId, CancellationToken ct)
    {
        var raw = await _repo.GetGlobalPropertyAsync(AppliedDomainsProperty, ct);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try
            {
                var stored = JsonSerializer.Deserialize<AppliedDomains>(raw, DomainJson);
                // A record written for another run is ignored, so the cut of a finished or
                // abandoned import never constrains a new one.
                if (stored is not null && string.Equals(stored.RunId, runId.ToString(), StringComparison.OrdinalIgnoreCase))
                    return new AppliedDomains
                    {
                        RunId = stored.RunId,
                        Endpoints = new Dictionary<string, List<string>>(stored.Endpoints, StringComparer.OrdinalIgnoreCase),
                    };
            }
            catch (JsonException)
            {
            }
        }
        return new AppliedDomains { RunId = runId.ToString() };
    }

    /// <summary>
    /// An empty Endpoints map is stored as "", so forgetting the last cut endpoint clears the
    /// property rather than leaving an empty record behind.
    /// </summary>
    private Task WriteAppliedAsync(AppliedDomains applied, CancellationToken ct) =>
        _repo.SetGlobalPropertyAsync(AppliedDomainsProperty,
            applied.Endpoints.Count == 0 ? "" : JsonSerializer.Serialize(applied, DomainJson), ct);

    /// <summary>
    /// Writes only when something was removed, so re-uploading an uncut file leaves the property
    /// untouched.
    /// </summary>
    private async Task ForgetAppliedAsync(Guid runId, IEnumerable<string> endpoints, CancellationToken ct)
    {
        var applied = await ReadAppliedAsync(runId, ct);
        var changed = false;
        foreach (var e in endpoints)
            changed |= applied.Endpoints.Remove(e);
        if (changed)
            await WriteAppliedAsync(applied, ct);
    }

    // ---------------------------------------------------------------------
    // Global properties
    // ---------------------------------------------------------------------

    private const string ImportRunIdProperty = "M365Csv-ImportRunId";
    private const string RunLogSource = "csv";

    // Two keys, deliberately: the saved list outlives the import, while the applied
    // list is the cut each user file actually received.
    private const string SavedDomainFilterProperty = "M365Csv-DomainFilter";
    private const string AppliedDomainsProperty = "M365Csv-AppliedDomains";

    /// <summary>
    /// The cut applied to a run, per endpoint: only the per-user endpoints are ever
    /// narrowed, so only they get an entry.
    /// </summary>
    private sealed class AppliedDomains
    {
        /// <summary>
        /// Holds Guid.ToString() of the run and is compared case-insensitively.
        /// </summary>
        public string RunId { get; set; } = "";

        public Dictionary<string, List<string>> Endpoints { get; set; } =
            new(StringComparer.OrdinalIgnoreCase);
    }

    private static string CanonicalEndpoint(string endpoint)
    {
        var match = RequiredEndpoints.FirstOrDefault(
            e => string.Equals(e, endpoint, StringComparison.OrdinalIgnoreCase));
        return match
            ?? throw new InvalidOperationException(
                $"Unknown endpoint '{endpoint}'. Expected one of: {string.Join(", ", RequiredEndpoints)}.");
    }

    private async Task<Guid?> CurrentRunIdAsync(CancellationToken ct)
    {
        var raw = await _repo.GetGlobalPropertyAsync(ImportRunIdProperty, ct);
        // A cleared slot fails to parse and reads as "no import open".
        return Guid.TryParse(raw, out var id) ? id : null;
    }

    /// <summary>
    /// Files arrive one at a time and carry no run id of their own, so the single slot
    /// below has to mean "the import in flight" until Generate clears it.
    /// </summary>
    private async Task<Guid> ResolveOrCreateRunIdAsync(CancellationToken ct)
    {
        if (await CurrentRunIdAsync(ct) is { } existing)
            return existing;

        var created = Guid.NewGuid();
        await _repo.SetGlobalPropertyAsync(ImportRunIdProperty, created.ToString(), ct);
        return created;
    }

    private async Task LandAsync(Guid runId, string endpoint, JsonArray arr, CancellationToken ct)
    {
        // The Success flag set by the complete step is what GetStatusAsync and ProcessAsync treat
        // as "staged".
        await _repo.InsertGraphJsonAsync(runId, endpoint, arr.ToJsonString(), ct);
        await _repo.StartRunAsync(runId, endpoint, ct, RunLogSource);
        await _repo.CompleteRunAsync(runId, endpoint, true, arr.Count, null, ct);
    }

    private async Task<SkuResolver> LoadResolverAsync(CancellationToken ct)
    {
        var rows = await _repo.GetO365SkuLookupAsync(ct);
        return new SkuResolver(rows);
    }

    // ---------------------------------------------------------------------
    // CSV parsing
    // ---------------------------------------------------------------------

    /// <summary>
    /// Reads a CSV into its header row (the first record) and the data rows that
    /// follow. The delimiter is sniffed from the first line (Microsoft's exports are
    /// comma-delimited; some Excel locales use semicolons).
    /// </summary>
    private static (string[]? Header, List<string[]> Rows) ReadCsv(Stream csv)
    {
        // The BOM, when present, picks the encoding; otherwise the file is read as UTF-8. The
        // whole text is held in memory because the sniff and the parse both read it.
        using var reader = new StreamReader(csv, Encoding.UTF8, true);
        var text = reader.ReadToEnd();

        char delim = SniffDelimiter(text);
        string[]? header = null;
        var rows = new List<string[]>();

        using var tr = new StringReader(text);
        foreach (var fields in CsvReader.ReadRecords(tr, delim))
        {
            // The first record is always the header. An empty file leaves header null, and the
            // caller rejects that.
            if (header is null) header = fields;
            else rows.Add(fields);
        }
        return (header, rows);
    }

    /// <summary>
    /// Only the first physical line is counted. Tab or ';' must occur strictly more often than the
    /// current best to win, so a tie keeps ','. Example: "a;b;c" gives ';' and "a,b;c" gives ','.
    /// </summary>
    private static char SniffDelimiter(string text)
    {
        int nl = text.IndexOf('\n');
        var firstLine = nl < 0 ? text : text[..nl];
        char best = ',';
        int bestCount = firstLine.Count(c => c == ',');
        foreach (var cand in new[] { '\t', ';' })
        {
            int count = firstLine.Count(c => c == cand);
            if (count > bestCount) { best = cand; bestCount = count; }
        }
        return best;
    }

    // ---------------------------------------------------------------------
    // Mapping — admin-centre CSV columns -> the Graph-shaped object the Graph
    // connector stages for the same endpoint. Column aliases are matched
    // case-insensitively with spaces/underscores removed so product exports
    // ("UPN", "User principal name", "userPrincipalName") all resolve.
    // ---------------------------------------------------------------------

#pragma warning disable CA1502,CA1506 // Column-alias mapping per endpoint; complexity is the join and the aliases.
    internal static JsonArray MapSubscribedSkus(string[] header, List<string[]> rows, SkuResolver skus)
    {
        var idx = HeaderIndex(header);
        // Each alias list runs in preference order, so a true skuId column wins over anything
        // else.
        int iSkuId   = Find(idx, "skuId");
        int iPart    = Find(idx, "skuPartNumber", "sku");
        int iConsume = Find(idx, "consumedUnits", "assigned", "assignedLicenses", "used");
        int iEnabled = Find(idx, "prepaidUnitsEnabled", "enabled", "total", "totalLicenses", "purchased", "quantity");
        int iSusp    = Find(idx, "suspended");
        int iWarn    = Find(idx, "warning");
        // "licenses" is here because the product list export names its product column that way.
        int iName    = Find(idx, "productName", "productTitle", "title", "product", "licenses", "licence",
                                 "displayName", "name", "productDisplayName");
        if (iConsume < 0 || iEnabled < 0)
            throw MissingColumns("Subscribed SKUs", "a total/available count and an assigned/consumed count");
        if (iSkuId < 0 && iName < 0)
            throw MissingColumns("Subscribed SKUs", "a skuId or a product name");

        var arr = new JsonArray();
        foreach (var r in rows)
        {
            // When the export already carries an id, the name lookup is never consulted.
            var skuId = Cell(r, iSkuId);
            var part  = Cell(r, iPart);
            // An export that carries only the product's friendly name has its skuId
            // read back from the lookup table rather than dropped row by row.
            if (skuId is null && iName >= 0)
            {
                // A part number read from the file is kept; the lookup only fills one that is
                // missing.
                var (id, p) = skus.ByName(Cell(r, iName));
                (skuId, part) = (id ?? skuId, part ?? p);
            }
            // A row whose id cannot be found is dropped.
            if (skuId is null) continue;
            part ??= skus.PartById(skuId);
            // The export carries no status, so every row is staged as Enabled.
            arr.Add(new JsonObject
            {
                ["skuId"] = skuId,
                ["skuPartNumber"] = part,
                ["consumedUnits"] = Num(Cell(r, iConsume)),
                ["capabilityStatus"] = "Enabled",
                // Graph sends counts this way round: the SKU is the parent and its
                // buckets hang off it under `prepaidUnits`.
                ["prepaidUnits"] = new JsonObject
                {
                    ["enabled"] = Num(Cell(r, iEnabled)),
                    ["suspended"] = Num(Cell(r, iSusp)),
                    ["warning"] = Num(Cell(r, iWarn)),
                },
            });
        }
        // A header-only file still stages an empty list; only a file whose rows were all dropped
        // is refused.
        if (arr.Count == 0 && rows.Count > 0)
            // Every row was dropped, and the usual cause is a SKU list this site
            // cannot name — say that rather than staging an empty file that would
            // read as a tenant with no licences.
            throw new InvalidOperationException(
                "None of the product names in the Subscribed SKUs CSV matched a known Microsoft SKU. " +
                "If the file looks right, this site's SKU name lookup data may be missing or out of date.");
        return arr;
    }

#pragma warning restore CA1502,CA1506

    /// <summary>
    /// Maps Users CSV rows onto the Graph user shape (id/UPN/displayName/created)
    /// and derives the per-user licence rows from its Licenses column, so no
    /// separate licence-details CSV is needed. The Licenses cell holds one licence
    /// per line (in a quoted, multi-line field) or a '+'-joined string.
    /// </summary>
    internal static (JsonArray users, JsonArray licences) MapUsers(string[] header, List<string[]> rows, SkuResolver skus)
    {
        var idx = HeaderIndex(header);
        int iUpn  = Find(idx, "userPrincipalName", "upn", "userName");
        int iName = Find(idx, "displayName", "name");
        int iCr   = Find(idx, "createdDateTime", "creationDate", "createdDate", "whenCreated");
        int iId   = Find(idx, "id", "objectId", "userId");
        int iLic  = Find(idx, "licenses", "licences", "assignedLicenses", "licensesAssigned");
        if (iUpn < 0) throw MissingColumns("Users", "a User Principal Name column");

        // A single created-date column decides the order for the whole file.
        var order = DetectDateOrder(rows, iCr);

        var users = new JsonArray();
        var licences = new JsonArray();
        foreach (var r in rows)
        {
            var upn = Cell(r, iUpn);
            // A row without a UPN is skipped along with its licences.
            if (upn is null) continue;
            // The id falls back to the lower-cased UPN. MapLicenseDetails lower-cases addresses in
            // msid for the same reason: so licence rows join users.id.
            var id = Cell(r, iId) ?? upn.ToLowerInvariant();
            users.Add(new JsonObject
            {
                ["id"] = id, ["userPrincipalName"] = upn, ["displayName"] = Cell(r, iName),
                ["createdDateTime"] = DateIso(Cell(r, iCr), order),
            });
            if (iLic >= 0)
                foreach (var lic in SplitLicences(Cell(r, iLic)))
                {
                    var (skuId, part) = skus.ByName(lic);
                    // A licence name the lookup cannot resolve is dropped, but the user row is
                    // still staged, so a user can land with fewer licences than the export lists.
                    if (skuId is not null)
                        licences.Add(new JsonObject { ["msid"] = id, ["skuId"] = skuId, ["skuPartNumber"] = part });
                }
        }
        return (users, licences);
    }

    internal static JsonArray MapActiveUserDetail(string[] header, List<string[]> rows)
    {
        var idx = HeaderIndex(header);
        int iRd  = Find(idx, "reportRefreshDate");
        int iUpn = Find(idx, "userPrincipalName", "upn");
        int iNm  = Find(idx, "displayName");
        int iDel = Find(idx, "isDeleted", "deleted");
        int iEx  = Find(idx, "exchangeLastActivityDate");
        int iOd  = Find(idx, "oneDriveLastActivityDate");
        int iSp  = Find(idx, "sharePointLastActivityDate");
        int iSf  = Find(idx, "skypeForBusinessLastActivityDate");
        int iYm  = Find(idx, "yammerLastActivityDate");
        int iTm  = Find(idx, "teamsLastActivityDate");
        if (iUpn < 0) throw MissingColumns("Active users", "a User Principal Name column");

        // All date columns of the file vote together, because one export is one locale. A decisive
        // value in any column fixes the order for every column.
        var order = DetectDateOrder(rows, iRd, iEx, iOd, iSp, iSf, iYm, iTm);

        var arr = new JsonArray();
        foreach (var r in rows)
        {
            var upn = Cell(r, iUpn);
            if (upn is null) continue;
            arr.Add(new JsonObject
            {
                ["reportRefreshDate"] = DateIso(Cell(r, iRd), order), ["userPrincipalName"] = upn,
                ["displayName"] = Cell(r, iNm), ["isDeleted"] = Bool(Cell(r, iDel)),
                ["exchangeLastActivityDate"]       = DateIso(Cell(r, iEx), order),
                ["oneDriveLastActivityDate"]       = DateIso(Cell(r, iOd), order),
                ["sharePointLastActivityDate"]     = DateIso(Cell(r, iSp), order),
                ["skypeForBusinessLastActivityDate"] = DateIso(Cell(r, iSf), order),
                ["yammerLastActivityDate"]         = DateIso(Cell(r, iYm), order),
                ["teamsLastActivityDate"]          = DateIso(Cell(r, iTm), order),
            });
        }
        return arr;
    }

    internal static JsonArray MapAppUserDetail(string[] header, List<string[]> rows)
    {
        var idx = HeaderIndex(header);
        int iUpn = Find(idx, "userPrincipalName", "upn");
        int iRd  = Find(idx, "reportRefreshDate");
        int iLa  = Find(idx, "lastActivityDate");
        int iPr  = Find(idx, "lastActivationDate");
        int iPer = Find(idx, "reportPeriod");
        // Graph nests these per-platform and per-app columns under `details[]`.
        int iWin  = Find(idx, "windows");
        int iMac  = Find(idx, "mac");
        int iMob  = Find(idx, "mobile");
        int iWeb  = Find(idx, "web");
        int iOl   = Find(idx, "outlook");
        int iWo   = Find(idx, "word");
        int iEx   = Find(idx, "excel");
        int iPp   = Find(idx, "powerPoint");
        int iOn   = Find(idx, "oneNote");
        int iTe   = Find(idx, "teams");
        if (iUpn < 0) throw MissingColumns("Apps usage", "a User Principal Name column");

        var order = DetectDateOrder(rows, iRd, iLa, iPr);

        var arr = new JsonArray();
        foreach (var r in rows)
        {
            var upn = Cell(r, iUpn);
            if (upn is null) continue;
            // Each row gives exactly one details entry.
            var details = new JsonArray(
                // Yes/No flags, booleanised so every reader sees "true"/"false";
                // reportPeriod is text and lands as it is.
                new JsonObject
                {
                    ["reportPeriod"] = Cell(r, iPer),
                    ["windows"] = Bool(Cell(r, iWin)), ["mac"] = Bool(Cell(r, iMac)), ["mobile"] = Bool(Cell(r, iMob)),
                    ["web"] = Bool(Cell(r, iWeb)), ["outlook"] = Bool(Cell(r, iOl)), ["word"] = Bool(Cell(r, iWo)),
                    ["excel"] = Bool(Cell(r, iEx)), ["powerPoint"] = Bool(Cell(r, iPp)), ["oneNote"] = Bool(Cell(r, iOn)),
                    ["teams"] = Bool(Cell(r, iTe)),
                });
            arr.Add(new JsonObject
            {
                ["userPrincipalName"] = upn, ["reportRefreshDate"] = DateIso(Cell(r, iRd), order),
                ["lastActivityDate"] = DateIso(Cell(r, iLa), order),
                ["lastActivationDate"] = DateIso(Cell(r, iPr), order),
                ["details"] = details,
            });
        }
        return arr;
    }

    /// <summary>
    /// Direct licence assignments only: the Licenses cell is what the account is
    /// assigned, so group inheritance can't be derived here and licence-details
    /// carries just the direct level.
    /// </summary>
    internal static JsonArray MapLicenseDetails(string[] header, List<string[]> rows, SkuResolver skus)
    {
        var idx = HeaderIndex(header);
        // msid is tried first, so an export that carries both msid and UPN joins on msid.
        int iUser = Find(idx, "msid", "userPrincipalName", "upn", "userId");
        int iSku  = Find(idx, "skuId");
        int iPart = Find(idx, "skuPartNumber", "sku", "license", "licence", "product");
        if (iUser < 0) throw MissingColumns("Licence details", "a user (msid / UPN) column");

        var arr = new JsonArray();
        foreach (var r in rows)
        {
            var user = Cell(r, iUser);
            if (user is null) continue;
            // The UPN/userId columns arrive exactly as the export wrote them, and a
            // mixed-case address never joins the lower-cased `users.id`. Lower-cased
            // only when it is an address: an id (a GUID) has no case to mismatch.
            if (user.Contains('@')) user = user.ToLowerInvariant();
            var skuId = Cell(r, iSku);
            var part = Cell(r, iPart);
            if (skuId is null)
            {
                // The friendly-name case has no ids at all; resolving the name first
                // keeps the row, and falling through with the same pair still drops a
                // product Microsoft has no code for rather than minting one.
                var (resolvedId, resolvedPart) = skus.ByName(part);
                // Only a resolved pair replaces the cell values; otherwise skuId stays null and
                // the row is dropped below.
                if (resolvedId is not null)
                    (skuId, part) = (resolvedId, resolvedPart);
            }
            if (skuId is null) continue;
            // Fills the part number from the lookup when the file gave only an id.
            part ??= skus.PartById(skuId);

            arr.Add(new JsonObject { ["msid"] = user, ["skuId"] = skuId, ["skuPartNumber"] = part });
        }
        return arr;
    }

    /// <summary>
    /// Keeps letters and digits only, lower-cased. "User Principal Name" and "user_principal_name"
    /// both become "userprincipalname".
    /// </summary>
    private static string Norm(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private static Dictionary<string, int> HeaderIndex(string[] header)
    {
        var idx = new Dictionary<string, int>();
        for (int i = 0; i < header.Length; i++)
        {
            var key = Norm(header[i]);
            // When two headers normalise alike, the first column wins. A header with no letters or
            // digits is never indexed.
            if (key.Length > 0 && !idx.ContainsKey(key)) idx[key] = i;
        }
        return idx;
    }

    /// <summary>
    /// Candidates are tried in order, so an earlier alias beats a later one that is also present in
    /// the header.
    /// </summary>
    private static int Find(Dictionary<string, int> idx, params string[] candidates)
    {
        foreach (var c in candidates)
            if (idx.TryGetValue(Norm(c), out var i)) return i;
        return -1;
    }

    /// <summary>
    /// A row shorter than the header reads as null for the missing cells, the same as a blank cell.
    /// </summary>
    private static string? Cell(string[] row, int i) =>
        i >= 0 && i < row.Length && !string.IsNullOrWhiteSpace(row[i]) ? row[i].Trim() : null;

    /// <summary>
    /// Anything not in the list, including "No", blank or a missing column, becomes "false".
    /// </summary>
    private static string Bool(string? v) => v is not null &&
        (v.Trim().ToLowerInvariant() is "yes" or "true" or "1" or "y") ? "true" : "false";

    private enum DateOrder { Ambiguous, DayFirst, MonthFirst }

    /// <summary>
    /// Reads a date column once and settles its day/month order, so a column the
    /// export wrote one way cannot be read the other way row by row. One component
    /// above 12 is all a column needs, and in a real export it appears within the
    /// first few rows.
    /// </summary>
    private static DateOrder DetectDateOrder(List<string[]> rows, params int[] cols)
    {
        foreach (var r in rows)
            foreach (var c in cols)
            {
                var v = Cell(r, c);
                if (v is null) continue;
                var m = NumericDate.Match(v);
                if (!m.Success) continue;
                int first = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int second = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // A component above 12 can only be a day, so it settles the column. Example:
                // "25/06/2026" gives DayFirst and "06/25/2026" gives MonthFirst. "11/06/2026", or
                // a value with both parts above 12, gives no vote and the scan goes on.
                if (first > 12 && second <= 12) return DateOrder.DayFirst;
                if (second > 12 && first <= 12) return DateOrder.MonthFirst;
            }
        // No decisive value anywhere: DateIso then tries invariant (month-first) first, so
        // "11/06/2026" becomes 2026-11-06.
        return DateOrder.Ambiguous;
    }

    /// <summary>
    /// Restates an export's date as ISO yyyy-MM-dd, the same calendar-date form the
    /// Graph connector lands.
    /// </summary>
    private static string? DateIso(string? v, DateOrder order = DateOrder.Ambiguous)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var s = v.Trim();

        // The column's order picks the culture tried first: the day-first culture for a
        // day-first column, invariant (month-first, ISO, "Apr 1, 2026") otherwise. The
        // other culture settles any date the first refused.
        var first = order == DateOrder.DayFirst ? DayFirstCulture : CultureInfo.InvariantCulture;
        var fallback = order == DateOrder.DayFirst ? CultureInfo.InvariantCulture : DayFirstCulture;
        // Example: "11/06/2026" becomes "2026-06-11" in a DayFirst column and "2026-11-06"
        // otherwise. A value neither culture accepts lands as null, never as the raw text.
        if (DateTime.TryParse(s, first, DateTimeStyles.None, out var dt)
            || DateTime.TryParse(s, fallback, DateTimeStyles.None, out dt))
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>
    /// Graph's prepaidUnits are numbers, so the column is sent as digits. "0" is 0,
    /// and "None" is 0 here; "None" is what Microsoft's CSV calls a count the tenant
    /// never had.
    /// </summary>
    private static string Num(string? v) =>
        v is null || string.IsNullOrWhiteSpace(v) ? "0"
        : new string(v.Where(char.IsDigit).ToArray()) is { Length: > 0 } digits ? digits
        : "0";

    /// <summary>
    /// Example: "A+B" splits into A and B, while "X + Y" stays one name. A blank cell yields no
    /// licences.
    /// </summary>
    private static IEnumerable<string> SplitLicences(string? cell) =>
        string.IsNullOrWhiteSpace(cell)
            ? []
            : LicenceSeparator.Split(cell).Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>
    /// The separators a Licenses cell actually uses: a line break (a multi-line
    /// quoted field), ';' and '|' — and '+' only where it is unguarded, because an
    /// export writes a plan's upgrade path with the '+' free-floating
    /// ("… + COPILOT_BUSINESS") and splitting that strands a bare name that
    /// resolves to no SKU.
    /// </summary>
    private static readonly Regex LicenceSeparator = new(@"(?<!\s)\+(?!\s)|[;\n|]", RegexOptions.Compiled);

    private static InvalidOperationException MissingColumns(string what, string need) =>
        new($"The {what} CSV doesn't have the expected columns — it needs {need}. Check you exported the right report.");

    // ---------------------------------------------------------------------

    /// <summary>The lookup from what an admin's export calls a SKU to Microsoft's ids.
    /// Case- and format-insensitive on the name, because the export writes the
    /// product name with its own capitalisation and punctuation.</summary>
    internal sealed class SkuResolver
    {
        private readonly Dictionary<string, (string SkuId, string SkuPartNumber)> _byName = new();
        private readonly Dictionary<string, (string SkuId, string SkuPartNumber)> _byPart = new();
        private readonly Dictionary<string, string> _partById = new(StringComparer.OrdinalIgnoreCase);

        public SkuResolver(IEnumerable<O365SkuLookupDto> rows)
        {
            foreach (var r in rows)
            {
                // A lookup row without an id can never resolve, so it is skipped whole.
                if (string.IsNullOrWhiteSpace(r.SkuId)) continue;
                if (!string.IsNullOrWhiteSpace(r.ProductDisplayName))
                    _byName.TryAdd(Norm(r.ProductDisplayName), (r.SkuId, r.SkuPartNumber));
                if (!string.IsNullOrWhiteSpace(r.SkuPartNumber))
                    _byPart.TryAdd(Norm(r.SkuPartNumber), (r.SkuId, r.SkuPartNumber));
                // The indexer overwrites, so here the last row for an id supplies its part number.
                _partById[r.SkuId] = r.SkuPartNumber;
            }
        }

        /// <summary>The matching SKU, or null when the export named a product this
        /// table has no row for. The caller drops such a row rather than inventing an
        /// id from the free-text name.</summary>
        public (string? SkuId, string? SkuPartNumber) ByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return (null, null);
            var key = Norm(name);
            // The display name is tried before the part number, so an export may name a product
            // either way.
            if (_byName.TryGetValue(key, out var hit)) return (hit.SkuId, hit.SkuPartNumber);
            if (_byPart.TryGetValue(key, out var byPart)) return (byPart.SkuId, byPart.SkuPartNumber);
            return (null, null);
        }

        public string? PartById(string skuId) => _partById.TryGetValue(skuId, out var p) ? p : null;
    }
}
