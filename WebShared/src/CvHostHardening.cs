using System.Linq;
using System.Security.Claims;
using API.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.Web.Shared {

    /// <summary>
    /// Security response headers plus a last-resort error handler for public hosts.
    /// </summary>
    public static class CvHostHardening
    {
        private const string HardeningKey = "cv.host.hardening";
        /// <summary>The sha256 of the theme-bootstrap inline script allowed by the CSP.</summary>
        public const string ThemeScriptHash = "sha256-K934jn1StLgVvox15OGCNU8Soq4q0q3jAWPTuFmMlY4=";
        /// <summary>Optional `Security:Csp:ExtraOrigins` appended to every CSP
        /// source allowlist (empty = standalone/self CSP).</summary>
        public const string CspExtraOriginsKey = "Security:Csp:ExtraOrigins";
        /// <summary>`Security:Csp:Enforce` — true (default) enforces the CSP header;
        /// false serves it as Content-Security-Policy-Report-Only (rehearsal mode
        /// that logs violations without blocking).</summary>
        public const string CspEnforceKey = "Security:Csp:Enforce";

        public static IApplicationBuilder UseCvHostHardening(this IApplicationBuilder app)
        {
            // Header middleware runs first so headers are set before the error handler and
            // anything after it runs.
            app.UseCvSecurityHeaders().UseMiddleware<CvErrorHandlerMiddleware>();
            // Only this method records the marker. Calling UseCvSecurityHeaders alone leaves
            // ReportedHardening null.
            app.Properties[HardeningKey] = "security-headers, error-handler";
            return app;
        }

        /// <summary>The hardening features recorded by <c>UseCvHostHardening</c>, or
        /// <c>null</c> when none were recorded.</summary>
        public static string? ReportedHardening(this IApplicationBuilder app)
            => app.Properties.TryGetValue(HardeningKey, out var v) ? v as string : null;

        /// <summary>
        /// Standard security response headers + a strict hash-based CSP (no <c>unsafe-eval</c>) for
        /// hosts that serve the theme-bootstrap inline script. CSP is
        /// enforced by default; operators can set <c>Security:Csp:Enforce = false</c> to serve
        /// Content-Security-Policy-Report-Only as a rehearsal mode.
        /// </summary>
        public static IApplicationBuilder UseCvSecurityHeaders(this IApplicationBuilder app)
        {
            var cfg = app.ApplicationServices.GetService<IConfiguration>();
            // Missing key or missing configuration service both mean enforce. The value is read
            // once when the pipeline is built, so changing it needs a restart.
            var enforce = cfg?.GetValue<bool>(CspEnforceKey, defaultValue: true) ?? true;
            var cspHeader = enforce ? "Content-Security-Policy" : "Content-Security-Policy-Report-Only";
            var extra = (cfg?[CspExtraOriginsKey] ?? "").Trim();
            // The leading space keeps the extra origins apart from the preceding token. Empty adds
            // nothing, leaving a self-only policy.
            var extraSuffix = extra.Length == 0 ? "" : " " + extra;
            return app.Use(async (ctx, next) =>
            {
                var h = ctx.Response.Headers;
                h["X-Content-Type-Options"] = "nosniff";
                h["X-Frame-Options"] = "SAMEORIGIN";
                h["Referrer-Policy"] = "strict-origin-when-cross-origin";
                h["Permissions-Policy"] = "geolocation=(), camera=(), microphone=(), payment=()";
                // Browsers ignore HSTS on plain HTTP, so it is sent only over HTTPS. 31536000
                // seconds is 365 days.
                if (ctx.Request.IsHttps)
                    h["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
                // Extra origins are added only to script-src, img-src, connect-src and frame-src.
                // Any edit to the theme-bootstrap inline script changes its sha256, so
                // ThemeScriptHash must be updated with it or the browser blocks the script.
                h[cspHeader] =
                    "default-src 'self'; " +
                    $"script-src 'self' '{ThemeScriptHash}'{extraSuffix}; " +
                    "style-src 'self' 'unsafe-inline'; img-src 'self' data: blob:" + extraSuffix + "; " +
                    "font-src 'self' data:; connect-src 'self'" + extraSuffix + "; frame-src 'self'" + extraSuffix + "; " +
                    "frame-ancestors 'self'; object-src 'none'; base-uri 'self'";
                await next();
            });
        }

        public static string? ValidateLine(this IApplicationBuilder app)
        {
            var reported = app.ReportedHardening();
            // Null when UseCvHostHardening never ran, for example "hardening: security-headers,
            // error-handler".
            return reported is null ? null : "hardening: " + reported;
        }

    }
}
namespace API.Authorization
{
    
public static class CvAuthorizationPolicies
{
    public const string RequireAdmin = "RequireAdmin";
    public const string RequireEditor = "RequireEditor";
    public const string RequireDev = "RequireDev";
    public const string RequireDashboardEditor = "RequireDashboardEditor";
    public const string CapabilityPrefix = "cap:";

    /// <summary>
    /// For example Capability("export") gives "cap:export".
    /// </summary>
    public static string Capability(string capability)
    {
        return CapabilityPrefix + capability;
    }
}
}
namespace API.Authorization
{
    public static class EndUserScope
    {
        /// <summary>Exact refusal for endpoints End Users may not reach.</summary>
        public const string Refusal = "End Users can use the Activity Monitor only.";

        /// <summary>True when the principal is authenticated and carries a RoleId claim of 0 or less
        /// (or none).</summary>
        public static bool Applies(System.Security.Claims.ClaimsPrincipal? user)
            => user?.Identity?.IsAuthenticated == true && user.GetRoleId() <= 0;
    }
}
namespace API.Authorization
{
    /// <summary>Opt-in allowlisting for <see cref="EndUserScopeFilter"/>.</summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class EndUserAllowedAttribute : System.Attribute
    {
    }
}
namespace API.Authorization
{
    /// <summary>Refuses authenticated End Users with 403 unless the endpoint is marked with
    /// <see cref="EndUserAllowedAttribute"/> or allows anonymous access.</summary>
    public sealed class EndUserScopeFilter : Microsoft.AspNetCore.Mvc.Filters.IAuthorizationFilter
    {
        public void OnAuthorization(Microsoft.AspNetCore.Mvc.Filters.AuthorizationFilterContext context)
        {
            // Anonymous users and users with RoleId above 0 are never restricted here.
            if (!EndUserScope.Applies(context.HttpContext.User)) return;
            var metadata = context.ActionDescriptor.EndpointMetadata;
            // Opt-in allowlist for endpoints deliberately reachable to End Users.
            if (metadata.OfType<EndUserAllowedAttribute>().Any()) return;
            // Anonymous endpoints stay reachable.
            if (metadata.OfType<Microsoft.AspNetCore.Authorization.IAllowAnonymous>().Any()) return;
            // Setting Result short-circuits the action with a 403 whose body carries the Refusal
            // text.
            context.Result = new Microsoft.AspNetCore.Mvc.ObjectResult(new ApiResponse<string>(EndUserScope.Refusal))
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
        }
    }
}
namespace API.Extensions
{
    public static class ClaimsPrincipalExtensions
    {
        /// <summary>
        /// Null user or missing claim yields an empty string, never null.
        /// </summary>
        public static string GetAuthUser(this ClaimsPrincipal user) =>
            user?.FindFirst("AuthUser")?.Value ?? "";

        public static string GetAuthUserId(this ClaimsPrincipal user) =>
            user?.FindFirst("AuthUserId")?.Value ?? "";

        /// <summary>
        /// A missing, null-user or non-integer RoleId yields 0, which EndUserScope treats as an End
        /// User when authenticated.
        /// </summary>
        public static int GetRoleId(this ClaimsPrincipal user) =>
            int.TryParse(user?.FindFirst("RoleId")?.Value, out var v) ? v : 0;
    }
}
namespace GALLANIX.Web.Shared {

    public enum CrossSiteWriteVerdict { NotApplicable, Allow, RejectCrossOrigin }

    /// <summary>Runtime posture of the write guard.</summary>
    public enum CsrfGuardMode { Off, Observe, Enforce }
}
