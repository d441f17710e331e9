using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>One gate with its requirement and whether the role may see it in the mode.</summary>
public sealed class GateConfigRow
{
    public string GateKey { get; set; } = "";
    public string? ParentKey { get; set; }
    public string Requires { get; set; } = "";
    public bool Strict { get; set; }
    public string OnDeny { get; set; } = "hidden";
    public string Teaser { get; set; } = "";
    public bool VisibleToRole { get; set; }
}

/// <summary>The gate editor's matrix for one mode: sections of gate rows, one access cell per role.</summary>
public sealed class GateAdminMatrixDto
{
    public string Mode { get; set; } = "";
    public long Version { get; set; }
    /// <summary>The role slugs that get a cell in every row: those cv_gate_access grants in the mode.</summary>
    public List<string> Roles { get; set; } = new();
    public List<GateAdminSectionDto> Sections { get; set; } = new();
}

public sealed class GateAdminSectionDto
{
    public string Title { get; set; } = "";
    public List<GateAdminRowDto> Rows { get; set; } = new();
}

public sealed class GateAdminRowDto
{
    public string GateKey { get; set; } = "";
    public string Kind { get; set; } = "page";
    public string? ParentKey { get; set; }
    public string Label { get; set; } = "";
    public bool Mutating { get; set; }
    public string Requires { get; set; } = "";
    public bool Strict { get; set; }
    public string OnDeny { get; set; } = "hidden";
    public int Depth { get; set; }
    public string TeaserText { get; set; } = "";
    /// <summary>Role slug to visible.</summary>
    public Dictionary<string, bool> Access { get; set; } = new();
}

/// <summary>A matrix save: the mode's full set of visible grants, and changed requirements,
/// on-deny and teasers.</summary>
public sealed class GateAdminSaveRequest
{
    public string Mode { get; set; } = "";
    public List<GateAccessGrant> Visible { get; set; } = new();
    public List<GateRequirementEdit> Requires { get; set; } = new();
    public List<GateOnDenyEdit> OnDeny { get; set; } = new();
    public List<GateTeaserEdit> Teaser { get; set; } = new();
}

public sealed class GateAccessGrant
{
    public string GateKey { get; set; } = "";
    public string RoleSlug { get; set; } = "";
}

public sealed class GateRequirementEdit
{
    public string GateKey { get; set; } = "";
    public string Requires { get; set; } = "";
    public bool Strict { get; set; }
}

public sealed class GateOnDenyEdit
{
    public string GateKey { get; set; } = "";
    public string OnDeny { get; set; } = "";
}

public sealed class GateTeaserEdit
{
    public string GateKey { get; set; } = "";
    public string TeaserText { get; set; } = "";
}
