/*
 * An empty interface, registered per request scope like the other repositories.
 */
namespace Application.RepositoryInterfaces;

public interface IBrivelinDashboardRepository
{
}
