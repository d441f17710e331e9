namespace Application.Dtos;

/// <summary>The CSV import's state: one card per export and whether Generate can run.</summary>
public sealed class M365CsvStatusDto
{
    public string? ImportRunId { get; set; }
    public List<M365CsvEndpointDto> Endpoints { get; set; } = new();
    public bool CanProcess { get; set; }
}

/// <summary>One admin-centre export as shown on its card.</summary>
public sealed class M365CsvEndpointDto
{
    public string Endpoint { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string? CsvSourceUrl { get; set; }
    public string HowTo { get; set; } = "";
    public bool Required { get; set; }
    public bool Derivable { get; set; }
    public string? FileName { get; set; }
    public string? FileMatch { get; set; }
    public bool Staged { get; set; }
    public int RowCount { get; set; }
    /// <summary>ISO 8601 ("o"), or null when never staged.</summary>
    public string? StagedUtc { get; set; }
}

/// <summary>Body of csv/process. Null or empty Domains means every domain.</summary>
public sealed class M365CsvProcessRequestDto
{
    public List<string>? Domains { get; set; }
    public bool SaveFilter { get; set; }
}

public sealed class M365CsvProcessResultDto
{
    public int SectionsProcessed { get; set; }
}

/// <summary>The saved domain filter and the domains of the staged users file.</summary>
public sealed class M365CsvDomainsDto
{
    public SavedM365DomainFilterDto? SavedFilter { get; set; }
    public bool UsersStaged { get; set; }
    public List<ImportFilterValueDto> Domains { get; set; } = new();
    public int TotalUsers { get; set; }
    /// <summary>The domains every cut endpoint still holds; empty when no cut was applied.</summary>
    public List<string> AppliedDomains { get; set; } = new();
}

public sealed class M365CsvUploadResultDto
{
    public string Endpoint { get; set; } = "";
    public int RowCount { get; set; }
    /// <summary>Other endpoints this upload filled (licenseDetails for users).</summary>
    public List<string> Derived { get; set; } = new();
    public string ImportRunId { get; set; } = "";
}

/// <summary>Element counts of one staged endpoint before and after a domain cut.</summary>
public sealed class M365DomainFilterOutcomeDto
{
    public string Endpoint { get; set; } = "";
    public int Before { get; set; }
    public int After { get; set; }
}

/// <summary>The domain filter saved as JSON in a global property.</summary>
public sealed class SavedM365DomainFilterDto
{
    public List<string> Domains { get; set; } = new();
    public string SavedBy { get; set; } = "";
    /// <summary>ISO 8601 ("O").</summary>
    public string SavedUtc { get; set; } = "";
}

/// <summary>One row of the licensing-name table: product name to SKU id and part number.</summary>
public sealed class O365SkuLookupDto
{
    public string? ProductDisplayName { get; set; }
    public string SkuId { get; set; } = "";
    public string SkuPartNumber { get; set; } = "";
}

/// <summary>One a_m365runlog row (run, endpoint) as a status.</summary>
public sealed class ConnectorEndpointStatusDto
{
    public string Endpoint { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool? Success { get; set; }
    public int? RowCount { get; set; }
    public string? Error { get; set; }
    public int? ProgressCurrent { get; set; }
    public int? ProgressTotal { get; set; }
    public string? Source { get; set; }
}

/// <summary>One a_m365runlog row of the recent-runs list.</summary>
public sealed class ConnectorRunRowDto
{
    public Guid RunId { get; set; }
    public string Endpoint { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public bool? Success { get; set; }
    public int? RowCountOut { get; set; }
    public string? Error { get; set; }
}

/// <summary>What a connector needs to get a token.</summary>
public sealed class MsTokenOptions
{
    public string TenantId { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string ConnectorType { get; set; } = "";
    /// <summary>Set only where the token URL is not the Microsoft one (ServiceNow).</summary>
    public string? TokenEndpoint { get; set; }
    /// <summary>"app" (client credentials) or "delegated".</summary>
    public string AuthMode { get; set; } = "app";

    /// <summary>True when tenant, client id and secret are all set.</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(TenantId) && !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(ClientSecret);
}

/// <summary>What an Azure usage file load put in azure_dailyusage.</summary>
public sealed class AzureUsageImportResultDto
{
    public int Rows { get; set; }
    /// <summary>One entry per subscription month replaced.</summary>
    public List<string> Months { get; set; } = new();
    public int Skipped { get; set; }
}

/// <summary>Outcome of the Azure pipe run after a usage load; PipeStatus null when no pipe ran.</summary>
public sealed class AzureUsageProcessResultDto
{
    public string? PipeStatus { get; set; }
    public string? PipeName { get; set; }
    public string? FailedStep { get; set; }
}
