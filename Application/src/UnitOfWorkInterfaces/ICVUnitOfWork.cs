using System.Data;
using Application.RepositoryInterfaces;

namespace Application.UnitOfWorkInterfaces;

/// <summary>The repositories a service works through, and the shared context's save and transaction.</summary>
public interface ICVUnitOfWork
{
    IACollectionClassRepository CollectionClasses { get; }
    ICommonRepository Common { get; }
    IAuthRepository Auth { get; }
    IAlertRepository Alerts { get; }
    IMenuRepository Menu { get; }
    IBookmarksRepository Bookmarks { get; }
    IClipboardsRepository Clipboards { get; }
    ICollectionRepository Collections { get; }
    IPageContextRepository PageContext { get; }
    IViewsRepository Views { get; }
    IAdminMenuRepository AdminMenu { get; }
    IAssetRepository Asset { get; }
    IDashboardRepository Dashboard { get; }
    IBrivelinDashboardRepository BrivelinDashboard { get; }
    IModalRepository Modal { get; }

    /// <summary>Saves the context's tracked changes.</summary>
    Task Complete(CancellationToken cancellationToken = default);

    /// <summary>Begins a transaction on the context.</summary>
    IDbTransaction BeginTransaction();
}
