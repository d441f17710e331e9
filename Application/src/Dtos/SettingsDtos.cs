using System;
using System.Collections.Generic;

namespace Application.Dtos;

/// <summary>The OS refresh target, its counts and the releases that may be chosen.</summary>
public sealed class TargetOsSettingsDto
{
    public int? TargetOsId { get; set; }
    public bool Chosen { get; set; }
    public int? DefaultOsId { get; set; }
    public int ClassId { get; set; }
    public int ReadinessClassId { get; set; }
    public int NewOs { get; set; }
    public int OldOs { get; set; }
    public int NeedsHardware { get; set; }
    public int AppsNotReady { get; set; }
    public int OutOfScope { get; set; }
    public int ModelsClassId { get; set; }
    public int ModelStatusClassId { get; set; }
    public int ObsoleteModels { get; set; }
    public int ObsoleteDevices { get; set; }
    /// <summary>Null when no target row exists.</summary>
    public int? NotSorted { get; set; }
    public List<TargetOsChoiceDto> Choices { get; set; } = new();
}

/// <summary>One release on the OS lifecycle list.</summary>
public sealed class TargetOsChoiceDto
{
    public int Id { get; set; }
    public int? Build { get; set; }
    public string Os { get; set; } = "";
    public string Version { get; set; } = "";
    public bool? InSupport { get; set; }
    public DateTime? ReleaseDate { get; set; }
    public DateTime? EndOfSupport { get; set; }
    public bool Future { get; set; }
    public bool NewDevicesOnly { get; set; }
}

/// <summary>A dashboard as the settings page lists it.</summary>
public sealed class SettingsDashboardDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Type { get; set; } = "";
}

public sealed class DashboardDuplicateRequest
{
    public string? Title { get; set; }
    public string? Reference { get; set; }
    /// <summary>The menu folder to add the copy to, or null for none.</summary>
    public int? MenuParentId { get; set; }
}

public sealed class DashboardDuplicateResultDto
{
    public int Id { get; set; }
    public string Reference { get; set; } = "";
    public int? MenuId { get; set; }
}

public sealed class ClassCreateRequest
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Description { get; set; }
}

public sealed class ClassCreateResultDto
{
    public int ClassId { get; set; }
    public string ClassRef { get; set; } = "";
}
