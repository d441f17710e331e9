/*
 * Groups a fixed set of repository interfaces and a CVContext behind one object, so callers reach
 * each repository through a property and persist through the context. Complete saves the context's
 * tracked changes, BeginTransaction opens a transaction on the context's database and returns the
 * ADO.NET transaction, and Dispose releases the context. The class takes the repositories as given
 * and does not create or configure them.
 */
using Application.RepositoryInterfaces;
using Application.UnitOfWorkInterfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Persistance.Models;
using System.Data;

namespace Persistence.UnitOfWork
{
    public class CVUnitOfWork : ICVUnitOfWork, IDisposable
    {
        /// <summary>
        /// The one context that Complete saves, BeginTransaction opens transactions on, and Dispose
        /// releases.
        /// </summary>
        private readonly CVContext _context;

        public IACollectionClassRepository CollectionClasses { get; }
        public ICommonRepository Common { get; }
        public IAuthRepository Auth { get; }
        public IAlertRepository Alerts { get; }
        public IMenuRepository Menu { get; }
        public IBookmarksRepository Bookmarks { get; }
        public IClipboardsRepository Clipboards { get; }
        public ICollectionRepository Collections { get; }
        public IPageContextRepository PageContext { get; }
        public IViewsRepository Views { get; }
        public IAdminMenuRepository AdminMenu { get; }
        public IAssetRepository Asset { get; }
        public IDashboardRepository Dashboard { get; }
        public IBrivelinDashboardRepository BrivelinDashboard { get; }
        public IModalRepository Modal { get; }

        /// <summary>
        /// Every dependency arrives here and is stored without a null check; the properties are
        /// get-only, so the set stays fixed for the object's life.
        /// </summary>
        public CVUnitOfWork(
            CVContext context,
            IACollectionClassRepository collectionClasses,
            ICommonRepository common,
            IAuthRepository auth,
            IAlertRepository alerts,
            IMenuRepository menu,
            IBookmarksRepository bookmarks,
            IClipboardsRepository clipboards,
            ICollectionRepository collections,
            IPageContextRepository pageContext,
            IViewsRepository views,
            IAdminMenuRepository adminMenu,
            IAssetRepository asset,
            IDashboardRepository dashboard,
            IBrivelinDashboardRepository brivelinDashboard,
            IModalRepository modal)
        {
            _context = context;
            CollectionClasses = collectionClasses;
            Common = common;
            Auth = auth;
            Alerts = alerts;
            Menu = menu;
            Bookmarks = bookmarks;
            Clipboards = clipboards;
            Collections = collections;
            PageContext = pageContext;
            Views = views;
            AdminMenu = adminMenu;
            Asset = asset;
            Dashboard = dashboard;
            BrivelinDashboard = brivelinDashboard;
            Modal = modal;
        }

        public async Task Complete(CancellationToken cancellationToken = default)
        {
            // Changes tracked by the context are written to the database only by this call; a
            // cancelled token or a failed save surfaces as an exception to the caller.
            await _context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// A connection allows one active transaction, so a second call before commit or rollback
        /// throws. SaveChanges run while it is open joins it.
        /// </summary>
        public IDbTransaction BeginTransaction()
        {
            // The caller commits or disposes the returned transaction itself, which the context
            // does not see, so the context lets go of the one it holds before the next begins.
            _context.Database.UseTransaction(null);
            var transaction = _context.Database.BeginTransaction();
            // GetDbTransaction unwraps EF Core's IDbContextTransaction to the provider's
            // DbTransaction, so callers work only with the IDbTransaction interface.
            return transaction.GetDbTransaction();
        }

        public void Dispose()
        {
            // Only the context is disposed, not the repositories; after this, Complete and
            // BeginTransaction would run against a disposed context.
            _context.Dispose();
        }
    }
}
