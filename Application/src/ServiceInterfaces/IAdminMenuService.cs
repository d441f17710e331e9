/*
 * Builds the admin menu context from optional table, record, class, collection and class
 * references and an actionalytic value.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IAdminMenuService
{
    Task<AdminMenuContextDto> GetContextAsync(
        string? tableRef, string? recordId, string? classId, string? collectionId,
        string? classRef, string? actionalytic);
}
