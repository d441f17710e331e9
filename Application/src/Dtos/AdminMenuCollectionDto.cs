/*
 * Holds plain data for an admin menu: a collection by id and name, and an actionalytic's state,
 * flags, description and buttons, each button with display text, icon, style class and link.
 * Strings start empty and the button list starts as an empty list, so a new object has no null
 * members until a caller assigns one.
 */
using System.Collections.Generic;

namespace Application.Dtos;

public sealed class AdminMenuCollectionDto
{
    public long CollectionId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class AdminMenuActionalyticButtonDto
{
    public int ButtonId { get; set; }
    public bool IsBatch { get; set; }
    public string ButtonTitle { get; set; } = "";
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "";
    public string CssClass { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class AdminMenuActionalyticDto
{
    public bool HasCollectionClass { get; set; }
    public string State { get; set; } = "";
    public bool HasDashboard { get; set; }
    public bool HasSetupDashboard { get; set; }
    public bool VideoExists { get; set; }
    public string RunState { get; set; } = "";
    public string ResetRef { get; set; } = "";
    public string Description { get; set; } = "";
    public List<AdminMenuActionalyticButtonDto> Buttons { get; set; } = [];
}
