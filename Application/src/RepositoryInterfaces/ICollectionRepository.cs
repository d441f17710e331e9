namespace Application.RepositoryInterfaces;

/// <summary>Collections and their classes.</summary>
public interface ICollectionRepository
{
    /// <summary>The class's reference; null when there is no such class.</summary>
    Task<string?> GetClassRefAsync(int classId);

    /// <summary>The order and the unique cref a new collection of the class is given.</summary>
    Task<(int Order, string Cref)> GetNewCollectionDefaultsAsync(int? classId, string? cref);
}
