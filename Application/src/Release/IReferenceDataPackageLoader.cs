namespace Application.Release;

/// <summary>Loads one part of an offline reference-data package.</summary>
public interface IReferenceDataPackageLoader
{
    /// <summary>The part key this loader handles, e.g. "msrc".</summary>
    string Part { get; }
    Task<RefDataCheck> CheckPackageAsync(RefDataPartManifest manifest, CancellationToken ct);
    /// <summary>Loads the part and returns a one-line summary.</summary>
    Task<string> ApplyPackageAsync(RefDataPartManifest manifest, RefDataFetch fetch, CancellationToken ct);
}
