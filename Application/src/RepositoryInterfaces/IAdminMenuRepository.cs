using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IAdminMenuRepository
{
    /// <summary>The admin menu's context for a record, looked up in one go.</summary>
    Task<AdminMenuContextDto> GetContextAsync(
        string tableRef, string recordId,
        string classId, string collectionId,
        string classRef, string actionalytic, string wwwRoot);
}
