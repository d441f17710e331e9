namespace Application.Dashboards;

public sealed partial record DashboardClassSource
{
    /// <summary>
    /// Whether the item names what it draws: a value box needs a collection or a class, a chart
    /// a class. An item without one has no query.
    /// </summary>
    public bool IsChosen => CountsCollection || ClassId.HasValue;

    /// <summary>
    /// Holds for a value box that counts one chosen collection's items; the collection wins over
    /// any class also named.
    /// </summary>
    public bool CountsCollection => ValueBox && CollectionId.HasValue;
}
