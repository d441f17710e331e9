/*
 * Carries one MSRC fix row, the shape IMsrcRepository.ReplaceDocumentAsync takes as rows.
 * DocumentId, CveId and ProductId default to "" and are never null, while every nullable field
 * stays null when no value was recorded.
 */
namespace Application.Dtos;

/// <summary>One ref_msrc_fix row: a CVE's fix for one product in one CVRF document.</summary>
public sealed class MsrcFixDto
{
    public string DocumentId { get; set; } = "";
    public string CveId { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string? ProductName { get; set; }
    public string? Cpe { get; set; }
    public string? ReleaseLine { get; set; }
    public string? FixedBuild { get; set; }
    public long? FixedRevision { get; set; }
    public string? Kb { get; set; }
    public bool RestartRequired { get; set; }
    public string? Url { get; set; }
    public string? Supersedence { get; set; }
    public string? Impact { get; set; }
    public string? Severity { get; set; }
    /// <summary>
    /// Exploited and PubliclyDisclosed default to false; ExploitStatus is kept beside them as
    /// nullable text.
    /// </summary>
    public bool Exploited { get; set; }
    public bool PubliclyDisclosed { get; set; }
    public string? ExploitStatus { get; set; }
    public decimal? CvssBase { get; set; }
    public string? Title { get; set; }
}
