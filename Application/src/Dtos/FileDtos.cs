namespace Application.Dtos;

/// <summary>One row of the File Store grid (newest load per file name).</summary>
public sealed class FileStoreItemDto
{
    public int Id { get; set; }
    public string FileName { get; set; } = "";
    public string TableName { get; set; } = "";
    public DateTime ExecutionTime { get; set; }
    public bool Status { get; set; }
    public bool TableExists { get; set; }
    public bool FileExists { get; set; }
    public bool MappingActive { get; set; }
    public string MappedTarget { get; set; } = "";
}

/// <summary>One upload or harvest error log row.</summary>
public sealed class UploadErrorDto
{
    public string Source { get; set; } = "";
    public string ErrorMsg { get; set; } = "";
    public DateTime? ErrorDate { get; set; }
    public string Event { get; set; } = "";
}

/// <summary>A load target (a_pipe row with upload columns) offered on the upload page.</summary>
public sealed class UploadTargetOptionDto
{
    public string SourceTable { get; set; } = "";
    public string TargetLabel { get; set; } = "";
    public string UploadColumns { get; set; } = "";
    public bool Active { get; set; }
    public int Priority { get; set; }
    public string Description { get; set; } = "";
    public List<string> OfferedColumns { get; set; } = new();
}

/// <summary>Outcome of a file load; a failed load carries its reasons in <see cref="Errors"/>.</summary>
public sealed class FileIngestResultDto
{
    public bool Success { get; set; }
    public string FileName { get; set; } = "";
    public string TableName { get; set; } = "";
    public string SourceTable { get; set; } = "";
    public string TargetLabel { get; set; } = "";
    public int ColumnCount { get; set; }
    public int RowsLoaded { get; set; }
    public string Message { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public bool EventFired { get; set; }
    public bool EventFailed { get; set; }
}

/// <summary>A file's header row, sample rows and suggested mapping for a target.</summary>
public sealed class FileParseResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public string FileName { get; set; } = "";
    public string SourceTable { get; set; } = "";
    public string TargetLabel { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public int TotalRows { get; set; }
    public List<List<string>> SampleRows { get; set; } = new();
    public List<UploadTargetColumnDto> TargetColumns { get; set; } = new();
    public List<HeaderMappingSuggestionDto> HeaderMappings { get; set; } = new();
    public List<List<string>> RequiredFields { get; set; } = new();
    public List<string> DefaultTodayColumns { get; set; } = new();
    public List<string> AssumedTodayColumns { get; set; } = new();
    public List<string> ValueCheckColumns { get; set; } = new();
    public SavedImportFilterDto? SavedFilter { get; set; }
}

/// <summary>A column the target accepts, as offered in the mapping step.</summary>
public sealed class UploadTargetColumnDto
{
    public string Column { get; set; } = "";
    public string Type { get; set; } = "text";
    public string DisplayName { get; set; } = "";
}

/// <summary>The suggested target column for one file header ("" when none).</summary>
public sealed class HeaderMappingSuggestionDto
{
    public string Header { get; set; } = "";
    public string Column { get; set; } = "";
    public int Confidence { get; set; }
    public bool Ignored { get; set; }
    public List<string> Alternatives { get; set; } = new();
}

/// <summary>One mapping pair from the form: a file header onto a target column.</summary>
public sealed class DataUploadMappingEntryDto
{
    public string Header { get; set; } = "";
    public string? Column { get; set; }
}

/// <summary>What to do with one value not on a column's approved list.</summary>
public sealed class DataUploadValueResolutionDto
{
    public string Column { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary><c>replace</c> (with <see cref="Target"/>), <c>blank</c> or <c>skip</c> (drop the rows).</summary>
    public string Action { get; set; } = "";
    public string? Target { get; set; }
}

/// <summary>Options of a mapped load beyond the mapping itself.</summary>
public sealed class MappedIngestOptionsDto
{
    public List<DataUploadValueResolutionDto>? ValueResolutions { get; set; }
    public ImportRowFilterDto? RowFilter { get; set; }
    public bool SaveFilter { get; set; }
    public string? FilterSavedBy { get; set; }
}

/// <summary>Pre-load report of mapped values not on their column's approved list.</summary>
public sealed class DataUploadValueCheckResponseDto
{
    public bool Success { get; set; }
    public bool Enabled { get; set; }
    public string Message { get; set; } = "";
    public List<DataUploadValueCheckColumnDto> Columns { get; set; } = new();
}

public sealed class DataUploadValueCheckColumnDto
{
    public string Column { get; set; } = "";
    public List<DataUploadValueCheckValueDto> Values { get; set; } = new();
}

public sealed class DataUploadValueCheckValueDto
{
    public string Value { get; set; } = "";
    public int Rows { get; set; }
    /// <summary><c>near</c> (a close approved value exists, see <see cref="Suggestion"/>) or <c>unknown</c>.</summary>
    public string Status { get; set; } = "";
    public string? Suggestion { get; set; }
}

/// <summary>Row filter: AND across rules, OR across a rule's values.</summary>
public sealed class ImportRowFilterDto
{
    public List<ImportRowFilterRuleDto> Rules { get; set; } = new();
}

public sealed class ImportRowFilterRuleDto
{
    public string Header { get; set; } = "";
    /// <summary><c>value</c> or <c>emailDomain</c>.</summary>
    public string Mode { get; set; } = "value";
    public List<string> Values { get; set; } = new();
}

/// <summary>A row filter as saved for a destination table.</summary>
public sealed class SavedImportFilterDto
{
    public ImportRowFilterDto Filter { get; set; } = new();
    public string SavedBy { get; set; } = "";
    public string SavedUtc { get; set; } = "";
}

/// <summary>A file's per-column distinct values for the row-filter picker.</summary>
public sealed class ImportFilterValuesResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public int TotalRows { get; set; }
    public List<ImportFilterColumnDto> Columns { get; set; } = new();
    public SavedImportFilterDto? SavedFilter { get; set; }
}

public sealed class ImportFilterColumnDto
{
    public string Header { get; set; } = "";
    public int DistinctCount { get; set; }
    public bool TooMany { get; set; }
    public List<ImportFilterValueDto> Values { get; set; } = new();
    public bool EmailLike { get; set; }
    public bool DomainsTooMany { get; set; }
    public List<ImportFilterValueDto> Domains { get; set; } = new();
}

public sealed class ImportFilterValueDto
{
    public string Value { get; set; } = "";
    public int Count { get; set; }
}
