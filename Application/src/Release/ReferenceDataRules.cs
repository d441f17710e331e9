using System.Globalization;

namespace Application.Release;

/// <summary>
/// The rules that decide what an offline refresh package takes: which tables each part
/// carries, reading a data stamp, whether a snapshot is newer than the site's, choosing
/// which documents cross, and knowing when a part's data is too old to show as current.
/// </summary>
public static class ReferenceDataRules
{
	/// <summary>
	/// How stale a part's reference data may be before it is reported as stale.
	/// </summary>
	public const int MaxAgeDays = 7;

	/// <summary>The package folder name.</summary>
	public const string Folder = "refdata";

	/// <summary>The three parts a package may carry.</summary>
	public const string Cve = "cve", Winget = "winget", Msrc = "msrc";
	/// <summary>
	/// A key outside the three parts still gets a label that quotes the key as given.
	/// </summary>
	public static string Label(string part) => part switch
	{
		Cve => "the CVE data",
		Winget => "the winget catalogue",
		Msrc => "the Microsoft fix catalogue",
		_ => "reference data '" + part + "'",
	};

	/// <summary>
	/// The tables a part's package carries, each with the columns it was walked on.
	/// </summary>
	public static readonly IReadOnlyList<(string Part, string Table, string[] Columns)> Tables =
	[
		("cve", "cve_items", ["id", "assigner", "description", "severity",
			"exploitabilityscore", "impactscore", "cvss2basescore", "cvss2severity",
			"cvss2vector", "cvss3basescore", "cvss3baseseverity", "cvss3vector",
			"cvss3exploitscore", "cvss3impactscore", "publisheddate", "lastmodifieddate",
			"epssscore", "epsspercentile", "epssscoredate"]),
		("cve", "cve_configurations", ["cve_id", "cpe23uri", "appname", "vendor",
			"appnameclean", "vendorclean", "vendorproductclean", "versionnumber",
			"versionstartincluding", "versionstartexcluding", "versionendincluding",
			"versionendexcluding"]),
		("cve", "ref_cve_known_exploits", ["cve_id", "vendorproject", "product",
			"vulnname", "dateadded", "shortdescription", "requiredaction", "duedate",
			"ransomwareuse", "importedat"]),
		("winget", "ref_winget_package", ["packageid", "packagename", "publisher", "moniker",
			"license", "licenseurl", "publisherurl", "packageurl", "shortdescription",
			"tags", "latestversion", "versioncount", "firstseen", "lastseen", "inrepo"]),
		("winget", "ref_winget_version", ["packageid", "version", "firstseen", "datesource",
			"releasedate", "inrepo"]),
		("winget", "ref_winget_installer", ["packageid", "version", "architecture",
			"installertype", "nestedinstallertype", "scope", "installerlocale", "productcode",
			"packagefamilyname", "elevationrequirement", "minimumosversion", "silentswitch",
			"packagedependencies", "releasedate"]),
		("winget", "ref_winget_arp", ["packageid", "version", "displayname", "publisher",
			"displayversion", "productcode", "upgradecode", "installertype"]),
		("msrc", "ref_msrc_fix", ["document_id", "cve_id", "product_id", "product_name",
			"cpe", "release_line", "fixed_build", "fixed_revision", "kb", "restart_required",
			"url", "supersedence", "impact", "severity", "exploited", "publicly_disclosed",
			"exploit_status", "cvss_base", "title", "document_release", "document_published"]),
	];

	/// <summary>
	/// The current part keys in the refdata root, one per part manifest.
	/// </summary>
	public static readonly IReadOnlyList<string> Parts = ["cve", "winget", "msrc"];

	/// <summary>
	/// A data stamp in the yyyyMMdd-HHmmss form, read as UTC, or null when the text is
	/// not one.
	/// </summary>
	public static DateTime? ParseStamp(string? version) => DateTime.TryParseExact(
		version?.Trim(), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
		DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var stamp)
		? stamp : null;

	/// <summary>
	/// This writes the pattern ParseStamp reads, so the text round-trips to the second and
	/// fractions of a second are dropped. No time-zone conversion is done, so the caller must pass
	/// UTC.
	/// </summary>
	public static string FormatStamp(DateTime utc) => utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

	/// <summary>
	/// Whether a package snapshot replaces a part by its data stamp: a package without a
	/// readable stamp never does; it does when this site has no rows or no readable stamp,
	/// or when the package's stamp is the later one.
	/// </summary>
	public static RefDataCheck SnapshotNewer(string? packageVersion, string? localVersion,
		bool localHasRows)
		=> ParseStamp(packageVersion) is null
			? new(false, "the package's version '" + packageVersion + "' is not a data stamp")
			: !localHasRows
				? new(true, "this site has none")
				: ParseStamp(localVersion) is null
					? new(true, "this site's version '" + localVersion + "' is not a data stamp")
					: ParseStamp(packageVersion) > ParseStamp(localVersion)
						? new(true, "the package has " + packageVersion + ", this site " + localVersion)
						: new(false, "this site already has " + localVersion + " (the package has " + packageVersion + ")");

	/// <summary>
	/// The documents in a package that replace this site's, sorted: those this site does
	/// not hold, and those whose stamp is more than a minute later than this site's or
	/// replaces a missing one. A package document without a stamp does not replace one
	/// this site holds.
	/// </summary>
	public static IReadOnlyList<string> DocumentsToReplace(
		IReadOnlyDictionary<string, DateTime?> package,
		IReadOnlyDictionary<string, DateTime?> local)
	{
		// Document ids are matched without regard to case. Local ids that differ only by case make
		// this constructor throw ArgumentException.
		var lookup = new Dictionary<string, DateTime?>(local, StringComparer.OrdinalIgnoreCase);
		// Sorting makes the result independent of the order the package dictionary enumerates in.
		return package
			.Where(p =>
			{
				// A document this site lacks always crosses, whether or not it has a stamp.
				if (!lookup.TryGetValue(p.Key, out var stamp)) return true;
				// An unstamped package document cannot be shown to be newer, so the site's copy
				// stays.
				if (p.Value is null) return false;
				// A package stamp must lead by more than a minute. Example: with a local stamp of
				// 12:00:00, a package stamp of 12:01:00 stays and 12:01:01 replaces. A local copy
				// with no stamp is replaced by any stamped one.
				return stamp is null || p.Value.Value > stamp.Value.AddMinutes(1);
			})
			.Select(p => p.Key)
			.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// Why a part's newest reference data is older than the limit, or null when it is
	/// not. MaxAgeDays is the limit.
	/// <para><b>A stamp that cannot be read is stale, and says so.</b></para>
	/// </summary>
	public static string? StaleReason(string part, DateTime? asOfUtc, DateTime nowUtc)
		=> asOfUtc is null
			? part + ": its age cannot be read, so it cannot be shown to be current"
		: nowUtc - asOfUtc.Value is { } age && age > TimeSpan.FromDays(MaxAgeDays)
			? $"{part}: last refreshed {asOfUtc.Value:yyyy-MM-dd HH:mm} UTC, " +
			  $"{age.TotalDays:0.#} days ago (the limit is {MaxAgeDays})"
		: null;
}
