using API.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace GALLANIX.Web.Shared;

/// <summary>
/// Last-resort error handler: logs an unhandled exception and, when the response has not
/// started, answers 500 with an <see cref="ApiResponse{T}"/> body that carries no exception
/// details. Headers already set (the security headers) are kept.
/// </summary>
public sealed class CvErrorHandlerMiddleware
{
    public const string Message = "An unexpected error occurred.";

    private readonly RequestDelegate _next;
    private readonly ILogger<CvErrorHandlerMiddleware> _log;

    public CvErrorHandlerMiddleware(RequestDelegate next, ILogger<CvErrorHandlerMiddleware> log)
    {
        _next = next;
        _log = log;
    }

    public async Task InvokeAsync(HttpContext ctx)
    {
        try
        {
            await _next(ctx);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unhandled exception on {Method} {Path}", ctx.Request.Method, ctx.Request.Path);
            // Once the response has started its status and body can't be replaced.
            if (ctx.Response.HasStarted) throw;
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentLength = null;
            await ctx.Response.WriteAsJsonAsync(new ApiResponse<object>(Message));
        }
    }
}
