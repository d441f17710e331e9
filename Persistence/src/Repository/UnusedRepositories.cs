using Application.RepositoryInterfaces;

namespace Persistence.Repository;

/// <summary>The unit of work's repositories that no caller uses yet: they have no members.</summary>
public sealed class UnusedRepositories : IACollectionClassRepository, IPageContextRepository, IViewsRepository,
    IDashboardRepository, IBrivelinDashboardRepository, IModalRepository
{
}
