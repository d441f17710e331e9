using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>The site's reference and its licences.</summary>
public sealed class LicencesResponseDto
{
    public string SiteReference { get; set; } = "";
    public List<LicenceItemDto> Licences { get; set; } = new();
}

/// <summary>One a_licence row. ExpiryDate is text: written as DD/MM/YYYY, empty for none.</summary>
public sealed class LicenceItemDto
{
    public string Site { get; set; } = "";
    public string Server { get; set; } = "";
    public string ExpiryDate { get; set; } = "";
    public string LicenceKey { get; set; } = "";
}
