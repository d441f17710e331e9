/*
 * Collects the registrations both programs share and the request pipeline they both run. AddCvCore
 * binds the database context, repositories, services, the Azure syncs, the integrity checks and
 * the release agent. AddCvControllers puts the role policies and the controllers in place, and
 * UseCvHost orders the middleware. Lifetimes matter here: a singleton is one instance for the
 * whole process, while repositories, services and the unit of work are created once per request
 * scope, together with the scoped CVContext.
 */
using Application.Edition;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;
using API.Authorization;
using API.Extensions;
using DI.Auth;
using GALLANIX.Web.Shared;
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
    /// <summary>
    /// Takes only the PostgresConnection string from cfg. It is read inside the options lambda,
    /// which runs when the context options are first built rather than at registration.
    /// </summary>
    public static IServiceCollection AddCvCore(this IServiceCollection services, IConfiguration cfg)
    {
        // ---- database and request author
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        // One instance serves every request, so anything request-specific it reports has to come
        // from a per-request source such as the HttpContext accessor registered just above.
        services.AddSingleton<IRequestAuthor, HttpRequestAuthor>();
        services.AddSingleton<PgConnectionFactory>();
        // AddDbContext makes CVContext scoped by default, so every repository and the unit of work
        // that take it within one request share the same instance and its change tracking.
        services.AddDbContext<CVContext>(o => o.UseNpgsql(cfg.GetConnectionString("PostgresConnection")));

        // ---- sign-in and roles
        services.AddSingleton<ICapabilityManifest, BuiltInCapabilityManifest>();
        services.AddSingleton<IHubKeyProvider, BuiltInHubKey>();
        services.AddScoped<IAuthRepository, AuthRepository>();
        services.AddScoped<ICvUserRepository, CvUserRepository>();
        // Scoped to match CVContext; as a singleton it would hold a single context for all
        // requests.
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

        // ---- /files
        services.AddSingleton<IImportRunTracker, ImportRunTracker>();
        services.AddScoped<IEventRepository, EventRepository>();
        services.AddScoped<IPipeRepository, PipeRepository>();
        services.AddScoped<ICollectionService, CollectionService>();
        services.AddScoped<IPipeService, PipeService>();
        services.AddScoped<IFileIngestionRepository, FileIngestionRepository>();
        services.AddScoped<IFileService, FileService>();

        // ---- /Connector and the Azure syncs
        services.AddScoped<IM365StagingRepository, M365StagingRepository>();
        services.AddScoped<IM365CsvImportService, M365CsvImportService>();
        services.AddScoped<IAzureUsageImportService, AzureUsageImportService>();
        // A typed client: the HTTP client factory supplies M365GraphClient with its HttpClient and
        // registers the client as transient.
        services.AddHttpClient<IM365GraphClient, M365GraphClient>();
        // Each AddScoped on the same interface adds a binding rather than replacing one. Taking
        // IEnumerable<IGraphEndpointSync> yields all twelve syncs in this order, while resolving a
        // single IGraphEndpointSync gives only the last, AzureVmStatusSync.
        services.AddScoped<IGraphEndpointSync, AzureAdvisorSync>();
        services.AddScoped<IGraphEndpointSync, AzureAssessmentsSync>();
        services.AddScoped<IGraphEndpointSync, AzureCostsSync>();
        services.AddScoped<IGraphEndpointSync, AzureDisksSync>();
        services.AddScoped<IGraphEndpointSync, AzureSnapshotsSync>();
        services.AddScoped<IGraphEndpointSync, AzureNicsSync>();
        services.AddScoped<IGraphEndpointSync, AzurePublicIpsSync>();
        services.AddScoped<IGraphEndpointSync, AzureSecureScoresSync>();
        services.AddScoped<IGraphEndpointSync, AzureResourcesSync>();
        services.AddScoped<IGraphEndpointSync, AzureSecurityAlertsSync>();
        services.AddScoped<IGraphEndpointSync, AzureVmsSync>();
        services.AddScoped<IGraphEndpointSync, AzureVmStatusSync>();

        // ---- /AppGroup and /Application
        services.AddScoped<IAppGroupRepository, AppGroupRepository>();
        services.AddScoped<IAppGroupService, AppGroupService>();
        services.AddScoped<IApplicationRepository, ApplicationRepository>();
        services.AddScoped<IApplicationService, ApplicationService>();

        // ---- /bit-conditions, /Bookmarks, /Clipboards
        services.AddSingleton<ViewClipboardSources>();
        services.AddScoped<IBitConditionRepository, BitConditionRepository>();
        services.AddScoped<IBitConditionService, BitConditionService>();
        services.AddScoped<IBookmarksService, BookmarksService>();
        services.AddScoped<IClipboardsService, ClipboardsService>();

        // ---- release agent, reference data, integrity checks
        services.AddScoped<IMsrcRepository, MsrcRepository>();
        services.AddSingleton<Application.Release.IReferenceDataPackageLoader, Api.HostedServices.MsrcPackageLoader>();
        // The four checks share one interface. A consumer of IEnumerable<IIntegrityCheck> receives
        // all of them in this order, while a single resolve returns only LookupIntegrityCheck.
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.CrefIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.CrefUniquenessIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.ClassRefUniquenessIntegrityCheck>();
        services.AddScoped<IIntegrityCheck, Persistence.Integrity.LookupIntegrityCheck>();
        // Hosted services are singletons started with the host, so any scoped service the agent
        // uses has to be resolved from a scope created for the work rather than injected into its
        // constructor.
        services.AddHostedService<Api.HostedServices.ReleaseAgent>();

        // ---- services that no controller calls
        services.AddScoped<IRegisterRepository, RegisterRepository>();
        services.AddScoped<IRegisterService, RegisterService>();
        services.AddScoped<IEditService, global::Service.EditService>();
        services.AddScoped<IAdminMenuService, global::Service.AdminMenuService>();
        services.AddScoped<IAssetService, global::Service.AssetService>();
        services.AddScoped<IAdvertRepository, AdvertRepository>();
        services.AddScoped<IAdvertService, AdvertService>();
        services.AddScoped<IAlertService, AlertService>();
        // The probe tick reads one policy whose snapshot outlives each tick (an unreadable store keeps the prior one).
        services.AddSingleton<IExternalThreatRepository, ExternalThreatRepository>();
        services.AddSingleton<ActiveScanPolicy>();

        // ---- repositories that nothing calls, ViewRenderer
        services.AddScoped<IExposureRepository, ExposureRepository>();
        services.AddScoped<IExposureAssignmentRepository, ExposureAssignmentRepository>();
        services.AddScoped<IFlaggedRiskRepository, FlaggedRiskRepository>();
        services.AddScoped<IM365LicensingRepository, M365LicensingRepository>();
        services.AddScoped<ILicenceRepository, LicenceRepository>();
        services.AddScoped<IGateRepository, GateRepository>();
        services.AddScoped<ISettingsRepository, SettingsRepository>();
        services.AddScoped<IViewRenderer, ViewRenderer>();

        return services;
    }

    /// <summary>The ApiControllers controllers behind the sign-in policies, with EndUserScopeFilter on every action.</summary>
    public static IMvcBuilder AddCvControllers(this IServiceCollection services)
        => services.AddCvPolicies()
            .AddControllers(o => o.Filters.Add<EndUserScopeFilter>())
            .AddApplicationPart(typeof(Api.Controllers.BookmarksController).Assembly);

    /// <summary>The request pipeline both programs run: hardening, sign-in, policies, controllers.</summary>
    public static WebApplication UseCvHost(this WebApplication app)
    {
        // Hardening is added first so that it sits ahead of every later stage.
        app.UseCvHostHardening();
        // Authentication must come before authorization; without it every policy sees an anonymous
        // user and RequireAuthenticatedUser fails.
        app.UseAuthentication();
        app.UseAuthorization();
        // Controllers are mapped last, after the sign-in and policy middleware.
        app.MapControllers();
        return app;
    }

    /// <summary>The sign-in policies, from the RoleId claim of the signed-in account.</summary>
    public static IServiceCollection AddCvPolicies(this IServiceCollection services)
    {
        // Roles are ranked by RoleId, so the thresholds nest: RoleId 5 passes both policies,
        // RoleId 4 passes RequireEditor only, and RoleId 3 passes neither.
        services.AddAuthorization(o =>
        {
            // Both requirements must pass, so a signed-out request is refused whatever GetRoleId
            // would return for it.
            o.AddPolicy(CvAuthorizationPolicies.RequireAdmin, p => p.RequireAuthenticatedUser()
                .RequireAssertion(c => c.User.GetRoleId() >= 5));
            // The editor threshold is one below the admin threshold, which makes every admin an
            // editor too.
            o.AddPolicy(CvAuthorizationPolicies.RequireEditor, p => p.RequireAuthenticatedUser()
                .RequireAssertion(c => c.User.GetRoleId() >= 4));
        });
        return services;
    }
}
