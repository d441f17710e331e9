using Application.Edition;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;
using API.Authorization;
using API.Extensions;
using DI.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Persistance.Models;
using Persistence;
using Persistence.Repository;
using Persistence.UnitOfWork;
using Service.Services;

namespace DI;

/// <summary>
/// What both programs compose: the database, the unit of work and its repositories, the services
/// and the hosted work. Each program adds its own sign-in, edition and host on top.
/// </summary>
public static class CvComposition
{
    public static IServiceCollection AddCvCore(this IServiceCollection services, IConfiguration cfg)
    {
        // ---- database and request author
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        services.AddSingleton<IRequestAuthor, HttpRequestAuthor>();
        services.AddSingleton<PgConnectionFactory>();
        services.AddDbContext<CVContext>(o => o.UseNpgsql(cfg.GetConnectionString("PostgresConnection")));

        // ---- sign-in and roles (issue 4)
        services.AddSingleton<ICapabilityManifest, ConfigCapabilityManifest>();
        services.AddSingleton<IHubKeyProvider, BuiltInHubKey>();
        services.AddScoped<IAuthRepository, AuthRepository>();
        services.AddScoped<ICvUserRepository, CvUserRepository>();
        services.AddScoped<ICVUnitOfWork, CVUnitOfWork>();
        services.AddScoped<IACollectionClassRepository, UnusedRepositories>();
        services.AddScoped<IPageContextRepository, UnusedRepositories>();
        services.AddScoped<IViewsRepository, UnusedRepositories>();
        services.AddScoped<IDashboardRepository, UnusedRepositories>();
        services.AddScoped<IBrivelinDashboardRepository, UnusedRepositories>();
        services.AddScoped<IModalRepository, UnusedRepositories>();
        services.AddScoped<IEntitlementRepository, EntitlementRepository>();
        services.AddScoped<IAdminMenuRepository, AdminMenuRepository>();
        services.AddScoped<ICommonRepository, CommonRepository>();
        services.AddScoped<IAlertRepository, AlertRepository>();
        services.AddScoped<IMenuRepository, MenuRepository>();
        services.AddScoped<IBookmarksRepository, BookmarksRepository>();
        services.AddScoped<IClipboardsRepository, ClipboardsRepository>();
        services.AddScoped<ICollectionRepository, CollectionRepository>();
        services.AddScoped<IAssetRepository, AssetRepository>();

        // ---- /files (issue 5)




        // ---- /Connector and the Azure syncs (issues 6, 13)




        // ---- /AppGroup and /Application (issue 7)




        // ---- /bit-conditions, /Bookmarks, /Clipboards (issue 8)
        services.AddSingleton<ViewClipboardSources>();
        services.AddScoped<IBitConditionRepository, BitConditionRepository>();
        services.AddScoped<IBitConditionService, BitConditionService>();
        services.AddScoped<IBookmarksService, BookmarksService>();
        services.AddScoped<IClipboardsService, ClipboardsService>();




        // ---- release agent, reference data, integrity checks (issue 10)
        services.AddScoped<IMsrcRepository, MsrcRepository>();
        services.AddSingleton<Application.Release.IReferenceDataPackageLoader, Api.HostedServices.MsrcPackageLoader>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.CrefIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.CrefUniquenessIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.ClassRefUniquenessIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.LookupIntegrityCheck>();
        services.AddHostedService<Api.HostedServices.ReleaseAgent>();




        // ---- services that no controller calls (issue 11)




        // ---- repositories that nothing calls, ViewRenderer (issue 12)




        return services;
    }

    /// <summary>The web API's sign-in policies, from the RoleId claim that CvClaimsTransformation gives.</summary>
    public static IServiceCollection AddCvPolicies(this IServiceCollection services)
    {
        services.AddAuthorization(o =>
        {
            o.AddPolicy(CvAuthorizationPolicies.RequireAdmin, p => p.RequireAuthenticatedUser()
                .RequireAssertion(c => c.User.GetRoleId() >= 5));
            o.AddPolicy(CvAuthorizationPolicies.RequireEditor, p => p.RequireAuthenticatedUser()
                .RequireAssertion(c => c.User.GetRoleId() >= 4));
        });
        return services;
    }
}
