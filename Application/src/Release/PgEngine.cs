using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Application.Release;

/// Reading a data directory's PG_VERSION and a postmaster binary's file version, and
/// comparing the two majors before a data move.
public static class PgEngine
{
	/// The cluster's own format major, or null when it is not proven: a missing or
	/// unreadable file, or text that is not a positive run of ASCII digits.
	public static int? ReadDataMajor(string dataDir)
	{
		// Only IO and access failures become null. A null dataDir still throws.
		try
		{
			var version = Path.Combine(dataDir, "PG_VERSION");
			return File.Exists(version) ? ParseDataMajor(File.ReadAllText(version)) : null;
		}
		catch (IOException) { return null; }
		catch (UnauthorizedAccessException) { return null; }
	}

	/// The one ASCII-digit parse the move's names accept. NumberStyles.None refuses a
	/// leading sign or rich parsing, InvariantCulture pins the digits, and the result
	/// must be positive.
	public static int? ParseDataMajor(string? text)
	{
		if (!int.TryParse((text ?? "").Trim().TrimStart('\uFEFF').Trim(),
			NumberStyles.None, CultureInfo.InvariantCulture, out var major) || major <= 0)
			return null;
		return major;
	}

	/// The PE major the binary declares and its full version, or nulls when the metadata
	/// is not there: a missing file, an empty file version, a major of zero.
	///
	/// FileMajorPart is the first field of the version the linker wrote into the VERSIONINFO
	/// resource, and on PostgreSQL for Windows that is the installed release's major.
	public static (int? Major, string? Version) ReadEngine(string postgresExe)
	{
		try
		{
			// Checked first, so a missing binary yields nulls rather than the
			// FileNotFoundException that GetVersionInfo throws.
			if (!File.Exists(postgresExe)) return (null, null);
			var version = FileVersionInfo.GetVersionInfo(postgresExe);
			// A major of zero is treated as not declared.
			return (version.FileMajorPart > 0 ? version.FileMajorPart : null,
				string.IsNullOrWhiteSpace(version.FileVersion) ? null : version.FileVersion.Trim());
		}
		catch (IOException) { return (null, null); }
		catch (UnauthorizedAccessException) { return (null, null); }
	}

	/// How the data directory's major relates to the engine's: Same when they are equal,
	/// DataOlder when the data is below the engine, DataNewer when it is above, and
	/// Unknown when either side is not known.
	public static EngineMatch Classify(int? dataMajor, int? engineMajor)
	{
		// Unknown comes before any comparison, so a missing side never reads as a match.
		if (!dataMajor.HasValue || !engineMajor.HasValue) return EngineMatch.Unknown;
		if (dataMajor == engineMajor) return EngineMatch.Same;
		return dataMajor < engineMajor ? EngineMatch.DataOlder : EngineMatch.DataNewer;
	}
}
