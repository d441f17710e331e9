/*
 * Holds plain data for flagged risks: the flag types a record can be given, with label,
 * description and category, and each risk raised on a record, with who raised it, its status and
 * its closing details.
 */
using System;

namespace Application.Dtos;

/// <summary>A flag type from the gazetteer.</summary>
public sealed class FlaggedRiskTypeDto
{
    public string Type { get; set; } = "";
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>One flagged risk on a record.</summary>
public sealed class FlaggedRiskDto
{
    public int Id { get; set; }
    public string Type { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Note { get; set; }
    public string? RaisedBy { get; set; }
    /// <summary>
    /// Raised is nullable, so a risk can be held without a raise time.
    /// </summary>
    public DateTime? Raised { get; set; }
    /// <summary>Lowercase, "open" when unset.</summary>
    public string Status { get; set; } = "open";
    public string? ClosedBy { get; set; }
    /// <summary>
    /// Closed is nullable, like Raised, so a risk can be held with no close time.
    /// </summary>
    public DateTime? Closed { get; set; }
    public string? CloseNote { get; set; }
}
