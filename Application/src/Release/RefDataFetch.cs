namespace Application.Release;

/// <summary>Downloads a package file to a local path.</summary>
public delegate Task RefDataFetch(string file, string destPath, CancellationToken ct);
