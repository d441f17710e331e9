/*
 * Forwards admin-menu context lookups to the admin-menu repository on the unit of work. The six
 * identifying arguments pass through unchanged, and the web root read from configuration is added
 * as the last argument.
 */
using System.Threading.Tasks;
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;
using Microsoft.Extensions.Configuration;

namespace Service
{
    public class AdminMenuService : IAdminMenuService
    {
        private readonly ICVUnitOfWork _uow;
        private readonly IConfiguration _config;

        public AdminMenuService(ICVUnitOfWork uow, IConfiguration config)
        {
            _uow = uow;
            _config = config;
        }

        public Task<AdminMenuContextDto> GetContextAsync(
            string? tableRef, string? recordId, string? classId, string? collectionId,
            string? classRef, string? actionalytic)
        {
            // A missing AppSettings:WwwRoot setting becomes an empty string, so the repository
            // never receives a null web root.
            var wwwRoot = _config["AppSettings:WwwRoot"] ?? "";
            return _uow.AdminMenu.GetContextAsync(
                tableRef,
                recordId,
                classId,
                collectionId,
                classRef,
                actionalytic,
                wwwRoot);
        }
    }
}
