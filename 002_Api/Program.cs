using API.Authorization;
using Application.Edition;
using DI;
using DI.Auth;
using GALLANIX.Web.Shared;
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
builder.Services.AddCvPolicies();
builder.Services.AddControllers(o => o.Filters.Add<EndUserScopeFilter>())
    .AddApplicationPart(typeof(Api.Controllers.BookmarksController).Assembly);

var app = builder.Build();
app.UseCvHostHardening();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

