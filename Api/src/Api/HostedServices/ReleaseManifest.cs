using System.Text.Json.Serialization;

// POCO models for the slim per-version manifest.json (Version + DropFirst +
// Tools + Build/Objects/Data with grouped substructures).

namespace Api.HostedServices;

/// <summary>
/// Every list stays null when its key is absent from the JSON rather than becoming empty, so
/// callers must treat null as an empty list. The model carries no behaviour of its own.
/// </summary>
public sealed class ReleaseManifest {
    public string?                  Version      { get; set; }
    public string?                  GitSha       { get; set; }
    public string?                  BuildVersion { get; set; }   // informational only
    public string?                  BuiltUtc     { get; set; }
    public List<ManifestBuild>?     Build        { get; set; }   // client-side churn kept for every devel
    public List<ManifestBuild>?     Tools        { get; set; }   // PC installer tools (PC devel only)
    public List<string>?            DropFirst    { get; set; }   // lookup tables dropped before sync
    public List<ManifestObject>?    Objects      { get; set; }   // schema: tables + views (Type, Order)
    public List<ManifestData>?      Data         { get; set; }   // ref-data files + sync tunables
    public List<ManifestRetirement>?      Retirements      { get; set; }   // columns the version stops using
    public List<ManifestIndexRetirement>? IndexRetirements { get; set; }   // indexes the version stops using
    public List<ManifestRefData>?         RefData          { get; set; }   // reference-data partitions the site applies
}

public sealed class ManifestRefData {
    public string? Part     { get; set; }
    public string? Manifest { get; set; }              // partition manifest URL path
    public string? Hash     { get; set; }              // combined content-hash seal
    public string? Version  { get; set; }              // site-local version, e.g. "2026.07.v2"
    /// <summary>
    /// Rows and Bytes read as 0 when absent, which cannot be told apart from a genuinely empty
    /// partition.
    /// </summary>
    public long    Rows     { get; set; }
    public long    Bytes    { get; set; }
}

public sealed class ManifestIndexRetirement {
    public string? Table  { get; set; }
    public string? Index  { get; set; }
    public string? Since  { get; set; }
    public string? Reason { get; set; }
}

public sealed class ManifestRetirement {
    public string? Table  { get; set; }
    public string? Column { get; set; }
    public string? Since  { get; set; }
    public string? Reason { get; set; }
}

public sealed class ManifestBuild {
    public string? File  { get; set; }
    public string? Hash  { get; set; }
    /// <summary>
    /// Bytes reads as 0 when the key is missing, so a zero here does not prove an empty file.
    /// </summary>
    public long    Bytes { get; set; }
    // Artifact name, when the file is served under a different name than its File leaf.
    public string? Artifact { get; set; }
}

public sealed class ManifestObject {
    public string?                Name          { get; set; }   // schema.table
    public string?                Type          { get; set; }   // "Table" | "View"
    public string?                File          { get; set; }
    public string?                Hash          { get; set; }
    /// <summary>
    /// Order reads as 0 when omitted, so such objects tie with any object given an explicit 0 and
    /// their relative position rests on the sort used.
    /// </summary>
    public int                    Order         { get; set; }
    public List<ManifestColumn>?  Columns       { get; set; }
    public List<string>?          Pk            { get; set; }
    public List<ManifestUnique>?  Uniques       { get; set; }   // inline into CREATE TABLE
    public List<ManifestIndex>?   Indexes       { get; set; }   // standalone DDL
}

public sealed class ManifestIndex {
    public string? Name       { get; set; }
    public string? Definition { get; set; }
}

public sealed class ManifestUnique {
    public string?       Name    { get; set; }
    public List<string>? Columns { get; set; }
}

public sealed class ManifestColumn {
    public string? Name            { get; set; }
    public string? Type            { get; set; }
    /// <summary>
    /// A missing Nullable key reads as false, so the column is treated as not nullable unless the
    /// JSON says otherwise.
    /// </summary>
    public bool    Nullable        { get; set; }
    public string? Default         { get; set; }
    public bool    Identity        { get; set; }
    public string? IdentityKind    { get; set; }               // "a" (always) | "d" (by default), as pg_attribute.attidentity
    public bool    Computed        { get; set; }
    /// <summary>
    /// Like the object Order, a missing column Order reads as 0 and ties with explicit zeros.
    /// </summary>
    public int     Order           { get; set; }
}

public sealed class ManifestData {
    public string?             Table    { get; set; }
    /// <summary>
    /// SyncMode reads as 0 when absent.
    /// </summary>
    public int                 SyncMode { get; set; }
    public string?             File     { get; set; }
    public string?             Hash     { get; set; }
    public long                Rows     { get; set; }
    public string?             Skipped  { get; set; }            // e.g. "order-sensitive"
    /// <summary>
    /// Stays null for entries that carry no supersede block.
    /// </summary>
    public ManifestSupersede?  Supersede { get; set; }
}

public sealed class ManifestSupersede {
    public string?       Key    { get; set; }
    public string?       Retire { get; set; }
    public List<string>? Refs   { get; set; }
}
