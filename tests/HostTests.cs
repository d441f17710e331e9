using System.Net;
using Tests.Support;

namespace Tests;

/// <summary>The web API starts and answers; the Desktop's start is in DesktopTests.</summary>
public class HostTests
{
    [Fact]
    public async Task WebApi_refuses_an_unsigned_request_with_the_hardening_headers()
    {
        using var api = new ApiHost();
        var res = await api.As(null).GetAsync("/Bookmarks");
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        Assert.Equal("nosniff", res.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Contains("default-src 'self'", res.Headers.GetValues("Content-Security-Policy").Single());
    }
}
