/*
 * Loads the msrc part of a reference-data package. Both entry points resolve IMsrcRepository in a
 * new async scope and compare the manifest's per-month document dates with the stored ones through
 * ReferenceDataRules.DocumentsToReplace. CheckPackageAsync only reports how many months differ.
 * ApplyPackageAsync repeats that comparison, downloads the part's single table file through the
 * supplied fetch delegate into a temporary folder, checks its SHA-256 against the manifest and
 * hands it to the repository for the selected months. It then ensures the indexes, and the folder
 * is removed whether or not loading succeeded.
 */
using Application.Release;
using Application.RepositoryInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Api.HostedServices;

/// <summary>
/// Loader for the <c>msrc</c> package part: downloads the GZip-staged table, verifies its hash and
/// hands it to the repository for the months this site is missing.
/// </summary>
public sealed class MsrcPackageLoader : IReferenceDataPackageLoader
{
    const string Table = "ref_msrc_fix";

    readonly IServiceScopeFactory _scopes;
    readonly ILogger<MsrcPackageLoader> _log;

    public MsrcPackageLoader(IServiceScopeFactory scopes, ILogger<MsrcPackageLoader> log)
    {
        _scopes = scopes;
        _log = log;
    }

    public string Part => "msrc";

    public async Task<RefDataCheck> CheckPackageAsync(RefDataPartManifest manifest, CancellationToken ct)
    {
        await using var scope = _scopes.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IMsrcRepository>();
        // A manifest without Documents counts as carrying no months.
        var carried = manifest.Documents ?? new Dictionary<string, DateTime?>();
        var stored = await repo.GetStoredDocumentsAsync(ct);
        var toReplace = ReferenceDataRules.DocumentsToReplace(carried, stored);
        return toReplace.Count > 0
            ? new RefDataCheck(true, $"{toReplace.Count} of the package's {manifest.Documents!.Count} months are missing here or older")
            : new RefDataCheck(false, $"this site already holds all {manifest.Documents?.Count ?? 0} months the package carries");
    }

    public async Task<string> ApplyPackageAsync(RefDataPartManifest manifest, RefDataFetch fetch, CancellationToken ct)
    {
        // SingleOrDefault throws if two entries match the name under the case-insensitive
        // comparison.
        var table = manifest.Tables?.SingleOrDefault(t => string.Equals(t.Table, Table, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("the package's Microsoft fix part carries no ref_msrc_fix");
        // Once the named table is found, any count other than one means the part lists extra
        // tables.
        if (manifest.Tables!.Count != 1)
            throw new InvalidOperationException("the package's Microsoft fix part names tables other than ref_msrc_fix");

        await using var scope = _scopes.CreateAsyncScope();
        var repo = scope.ServiceProvider.GetRequiredService<IMsrcRepository>();

        // Install the months this site is missing.
        var carried = manifest.Documents ?? new Dictionary<string, DateTime?>();
        var stored = await repo.GetStoredDocumentsAsync(ct);
        // The comparison is made again here, so applying works from the stored state at this
        // moment rather than from an earlier check.
        var todo = ReferenceDataRules.DocumentsToReplace(carried, stored);
        if (todo.Count == 0)
            return "Microsoft fix catalogue not loaded: this site already holds every month the package carries";

        // The random eight-character suffix keeps concurrent loads from sharing a staging folder.
        var work = Path.Combine(Path.GetTempPath(), "cv-msrc-package-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            var gz = Path.Combine(work, "ref_msrc_fix.csv.gz");
            await fetch(table.File, gz, ct);
            string sha;
            await using (var fs = File.OpenRead(gz))
            {
                sha = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct));
            }
            // ToHexString yields uppercase, so the comparison ignores case to accept a lowercase
            // manifest hash. A mismatch throws before the repository writes anything.
            if (!string.Equals(sha, table.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"sha256 mismatch for {table.File}: expected {table.Sha256}, got {sha}");

            _log.LogInformation("MSRC package load: replacing {Count} month(s) from the package ({Version}).", todo.Count, manifest.Version);
            var written = await repo.ReplaceDocumentsFromPackageAsync(gz, table.Columns ?? new List<string>(), table.Rows, todo, ct);
            await repo.EnsureIndexesAsync(ct);
            return $"Microsoft fix catalogue {manifest.Version}: {todo.Count} month(s) loaded ({written:N0} rows)";
        }
        finally
        {
            // Delete failures are swallowed so cleanup cannot replace the method's result or its
            // original exception.
            try { Directory.Delete(work, true); } catch { /* staging, best-effort */ }
        }
    }
}
