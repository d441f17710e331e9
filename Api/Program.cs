/*
 * Builds and runs the multi-user server: the shared core, the server edition, auth and CVE feed
 * credentials, Windows sign-in with per-request claims, then the controllers and the shared host
 * pipeline.
 */
using Application.Edition;
using DI;
using DI.Auth;
using Microsoft.AspNetCore.Authentication;
using Stubs.WindowsSignIn;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddCvCore(builder.Configuration);
builder.Services.AddSingleton<IEditionProfile, ServerEdition>();
builder.Services.AddScoped<Application.ServiceInterfaces.IAuthService, Service.Services.AuthService>();
builder.Services.AddSingleton<Application.ServiceInterfaces.ICveFeedCredentials, DI.Service.ConfigCveFeedCredentials>();

// Windows sign-in; the account's claims come from IAuthService.
builder.Services.AddAuthentication(WindowsSignInStandIn.SchemeName)
    .AddScheme<AuthenticationSchemeOptions, WindowsSignInStandIn>(WindowsSignInStandIn.SchemeName, null);
builder.Services.AddScoped<IClaimsTransformation, CvClaimsTransformation>();
builder.Services.AddCvControllers();

// Every registration must come before Build; the built app gets the shared pipeline and blocks in
// Run until shutdown.
builder.Build().UseCvHost().Run();

