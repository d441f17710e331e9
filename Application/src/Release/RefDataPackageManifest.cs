namespace Application.Release;

/// <summary>One part's package manifest. The fields are the manifest's member
/// names.</summary>
public sealed class RefDataPartManifest
{
	/// <summary>
	/// Public setters let a JSON deserializer fill these, and any member the manifest omits stays
	/// null.
	/// </summary>
	public string? Part { get; set; }
	public string? Version { get; set; }
	public string? GeneratedUtc { get; set; }
	public string? MaxLastModified { get; set; }
	public List<RefDataTable> Tables { get; set; }

	/// The documents the snapshot holds, id to last-modified stamp, or null when the
	/// manifest carries none.
	public Dictionary<string, DateTime?>? Documents { get; set; }
}

public sealed class RefDataTable
{
	public string? Table { get; set; }
	/// <summary>
	/// A long, so a row count past int.MaxValue still fits.
	/// </summary>
	public long Rows { get; set; }
	public string? File { get; set; }
	public string? Sha256 { get; set; }
	public List<string> Columns { get; set; }
}
