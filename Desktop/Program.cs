using Application.Edition;
using Application.ServiceInterfaces;
using DI;
using GALLANIX.Desktop.Auth;
using GALLANIX.Desktop.Identity;
using GALLANIX.Desktop.Licensing;
using GALLANIX.Desktop.Reference;
using Microsoft.AspNetCore.Authentication;
using Service.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCvCore(builder.Configuration);
builder.Services.AddSingleton<IEditionProfile, DesktopEdition>();
builder.Services.AddSingleton<IDesktopInstallIdentity>(_ => new DesktopInstallIdentity());
// The desktop elevates what the server's AuthService resolves.
builder.Services.AddScoped<AuthService>();
builder.Services.AddScoped<IAuthService>(sp => ActivatorUtilities.CreateInstance<DesktopAuthService>(
    sp, sp.GetRequiredService<AuthService>()));

// Licence: activation, the heartbeat and checkout links. The licence service is built through its
// own constructor so it keeps its DesktopProxy client.
builder.Services.AddScoped<IEntitlementService, EntitlementService>();
builder.Services.AddScoped(sp => new DesktopLicenceService(
    sp.GetRequiredService<IDesktopInstallIdentity>(), sp.GetRequiredService<IEntitlementService>(),
    sp.GetRequiredService<Application.RepositoryInterfaces.IEntitlementRepository>(),
    sp.GetRequiredService<IConfiguration>(), sp.GetRequiredService<ILogger<DesktopLicenceService>>()));
builder.Services.AddScoped<ICheckoutLinkSource>(sp => sp.GetRequiredService<DesktopLicenceService>());
builder.Services.AddHostedService<DesktopLicenceHeartbeat>();
builder.Services.AddSingleton<ICveFeedCredentials, DesktopCveFeedCredentials>();
builder.Services.AddSingleton<IReleaseDataCheck, DesktopReleaseDataCheck>();

// Every request is the local account, as a local Administrator.
builder.Services.AddAuthentication(DesktopAuthenticationHandler.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, DesktopAuthenticationHandler>(DesktopAuthenticationHandler.SchemeName, null);
builder.Services.AddCvControllers().AddApplicationPart(typeof(DesktopEdition).Assembly);

builder.Build().UseCvHost().Run();
