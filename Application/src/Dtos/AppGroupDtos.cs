/*
 * Shapes the data for three app group screens: its licences; the auto-map editor, with criteria,
 * previews, the current application, the commit and the list of matching applications; and
 * creating a new group from one application. Request types keep their strings nullable, so a field
 * the caller leaves out arrives as null and has to be checked. Response types default strings to
 * "" and lists to empty, so none of those members is null unless its type says so.
 */
namespace Application.Dtos;

// ---------------------- Licences ----------------------

public sealed class AppGroupLicencesDto
{
    /// <summary>
    /// LicenceType and LicenceTracking describe the group as a whole, while each row in Licences is
    /// one licence.
    /// </summary>
    public string LicenceType { get; set; } = "";
    public string LicenceTracking { get; set; } = "";
    public List<AppGroupLicenceRowDto> Licences { get; set; } = new();
}

public sealed class AppGroupLicenceRowDto
{
    /// <summary>
    /// The id a caller passes to IAppGroupService.DeleteLicenceAsync to remove this row.
    /// </summary>
    public int LicenceId { get; set; }
    public string Name { get; set; } = "";
    public int Licences { get; set; }
    public bool Valid { get; set; }
    /// <summary>Null when the licence has no cost.</summary>
    public decimal? Cost { get; set; }
    public string Description { get; set; } = "";
}

// ---------------------- Auto-map ----------------------

public sealed class AppGroupAutoMapDto
{
    /// <summary>
    /// Info describes the group itself; the other members hold its criteria and the choices the
    /// editor offers.
    /// </summary>
    public AppGroupAutoMapInfoDto Info { get; set; } = new();
    public List<AppGroupCriteriaRowDto> Criteria { get; set; } = new();
    /// <summary>The distinct AltLogicGroup values of Criteria, ascending.</summary>
    public List<int> LogicGroups { get; set; } = new();
    /// <summary>
    /// The options for AppGroupCriteriaAddRequest.Type, each lookup value paired with the label to
    /// show.
    /// </summary>
    public List<AppCriteriaTypeOptionDto> CriteriaTypes { get; set; } = new();
    /// <summary>Set only when the current application is fixed.</summary>
    public AppGroupNominationDto? Nomination { get; set; }
}

public sealed class AppGroupAutoMapInfoDto
{
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public string AppGroupType { get; set; } = "";
    public string AppGroupDesc { get; set; } = "";
    public string Style { get; set; } = "";
    public string CurrentApplication { get; set; } = "";
    public bool CurrentApplicationFixed { get; set; }
    /// <summary>"none" when there is no current application or it has no package.</summary>
    public string AssignedPackage { get; set; } = "";
}

public sealed class AppGroupCriteriaRowDto
{
    /// <summary>
    /// The id a caller passes to IAppGroupService.DeleteCriteriaAsync.
    /// </summary>
    public int AppCriteriaId { get; set; }
    public string AppCriteriaScope { get; set; } = "";
    public string AppCriteriaType { get; set; } = "";
    public string Label { get; set; } = "";
    public string AppCriteriaTerm { get; set; } = "";
    /// <summary>
    /// Criteria with the same number share a logic group; three rows numbered 2, 0 and 2 give
    /// LogicGroups [0, 2].
    /// </summary>
    public int AltLogicGroup { get; set; }
}

public sealed class AppCriteriaTypeOptionDto
{
    public string Lookup { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>Kind is "Fixed", "Package" or "Common".</summary>
public sealed class AppGroupNominationDto
{
    public string Kind { get; set; } = "";
    public string ApplicationId { get; set; } = "";
    public int InstallCount { get; set; }
    public string PackageId { get; set; } = "";
}

/// <summary>
/// Sent unchanged to both AddCriteriaAsync and PreviewCriteriaAsync, so a preview can be run on the
/// very request that would be added.
/// </summary>
public sealed class AppGroupCriteriaAddRequest
{
    /// <summary>"Application" or "Vendor", in any case.</summary>
    public string? Scope { get; set; }
    /// <summary>A lookup value of a_lookup A_Appcriteria/AppCriteriaType.</summary>
    public string? Type { get; set; }
    public string? Term { get; set; }
    /// <summary>
    /// An int, so a request that omits it deserializes as 0.
    /// </summary>
    public int AltLogicGroup { get; set; }
    public string? Nominate { get; set; }
}

public sealed class AppGroupCriteriaPreviewDto
{
    /// <summary>Null when the criterion passes validation.</summary>
    public string? Error { get; set; }
    public int Matches { get; set; }
    public int InThisGroup { get; set; }
    public int Unassigned { get; set; }
    public int InOtherGroups { get; set; }
    public int OtherGroups { get; set; }
    public List<AppGroupCriteriaPreviewGroupDto> TopOtherGroups { get; set; } = new();
}

public sealed class AppGroupCriteriaPreviewGroupDto
{
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public int Applications { get; set; }
}

public sealed class AppGroupCurrentAppRequest
{
    /// <summary>
    /// Null when the caller sends no id; nothing in the type enforces a value.
    /// </summary>
    public string? ApplicationId { get; set; }
    public bool Fixed { get; set; }
}

public sealed class AppGroupCommitRequest
{
    public bool AppGroupBitFixed { get; set; }
    public string? NominatedApplication { get; set; }
}

public sealed class AppGroupCommitResultDto
{
    public string WhereClause { get; set; } = "";
    public bool Ran { get; set; }
    public int Mapped { get; set; }
    public int Skipped { get; set; }
}

public sealed class AppGroupMatchingAppsDto
{
    /// <summary>
    /// Page, PageSize, PageCount and Total describe which slice of the full match list Apps holds.
    /// </summary>
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int PageCount { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// The same nomination shape as on the auto-map screen, nullable here too.
    /// </summary>
    public AppGroupNominationDto? Nomination { get; set; }
    public List<AppGroupMatchingAppRowDto> Apps { get; set; } = new();
}

public sealed class AppGroupMatchingAppRowDto
{
    public string ApplicationId { get; set; } = "";
    public string PackageId { get; set; } = "";
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public string AppGroupTypeName { get; set; } = "";
    public string Style { get; set; } = "";
    public string Vendor { get; set; } = "";
    public int InstallCount { get; set; }
    /// <summary>
    /// Flags the row that holds the group's current application.
    /// </summary>
    public bool IsCurrentApp { get; set; }
}

// ---------------------- From application ----------------------

public sealed class AppGroupFromApplicationStartDto
{
    /// <summary>
    /// The application the new group starts from, with its name and version.
    /// </summary>
    public string ApplicationId { get; set; } = "";
    public string ApplicationName { get; set; } = "";
    public string Version { get; set; } = "";
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public string SuggestedName { get; set; } = "";
}

public sealed class AppGroupFromApplicationRequest
{
    /// <summary>
    /// ApplicationId, Name and Term are all nullable, and the request is shared by preview and
    /// create, so both must handle a missing value.
    /// </summary>
    public string? ApplicationId { get; set; }
    public string? Name { get; set; }
    public string? Term { get; set; }
}

public sealed class AppGroupFromApplicationPreviewDto
{
    /// <summary>Null when the rule is fine; the counts are filled even when it is set.</summary>
    public string? Error { get; set; }
    public bool MatchesThisApplication { get; set; }
    public int Joining { get; set; }
    public int InOtherGroups { get; set; }
    public int OtherGroups { get; set; }
    public List<AppGroupCriteriaPreviewGroupDto> TopOtherGroups { get; set; } = new();
}

public sealed class AppGroupFromApplicationResultDto
{
    /// <summary>Empty on success; never null (the controller reads Length).</summary>
    public string Error { get; set; } = "";
    public int AppGroupId { get; set; }
    public string AppGroupName { get; set; } = "";
    public string CurrentApplication { get; set; } = "";
    public int Joined { get; set; }
    public int ToBeDevices { get; set; }
    /// <summary>
    /// Creation and the findings refresh are reported separately: a group can exist with Error ""
    /// while FindingsUpdated is false and FindingsError holds the refresh failure.
    /// </summary>
    public bool FindingsUpdated { get; set; }
    /// <summary>Set when the post-create refresh did not complete.</summary>
    public string? FindingsError { get; set; }
}
