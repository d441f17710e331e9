using System.Collections.Generic;

namespace Application.Edit;

/// <summary>
/// The row a control mark governs: its key column and the columns it carries.
/// </summary>
/// <param name="IdentityColumn">The target row's key column.</param>
/// <param name="Columns">The columns of the controlled row.</param>
public sealed record ControlledRow(string IdentityColumn, IReadOnlyList<ControlledColumn> Columns);
