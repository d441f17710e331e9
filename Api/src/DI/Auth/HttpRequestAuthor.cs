using API.Extensions;
using Application.ServiceInterfaces;

namespace DI.Auth;

/// <summary>The signed-in account of the current request (its AuthUser claim), or null outside a request.</summary>
public sealed class HttpRequestAuthor(IHttpContextAccessor http) : IRequestAuthor
{
    public string? Current
    {
        get
        {
            var user = http.HttpContext?.User.GetAuthUser();
            return string.IsNullOrEmpty(user) ? null : user;
        }
    }
}
