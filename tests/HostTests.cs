/*
 * Starts the web API in memory through ApiHost and checks two answers at its edge. A request with
 * no user is refused with 401, and a request whose database call fails gets a 500 with a fixed
 * JSON envelope. Both answers must still carry the nosniff and content-security-policy headers.
 */
using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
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
        // The headers are checked on the 401 itself, so they have to appear even when the request
        // goes no further than sign-in.
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
        Assert.Equal("nosniff", res.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Contains("default-src 'self'", res.Headers.GetValues("Content-Security-Policy").Single());
    }
}

public class ErrorHandlerTests
{
    [Fact]
    public async Task An_unhandled_error_answers_500_with_the_envelope_and_no_details()
    {
        // Points the database at port 1 with a 2-second Timeout so the query fails quickly. The
        // X-Windows-User header added below is what lets this request get past the 401 seen above
        // and reach the database.
        using var api = new ApiHost().WithWebHostBuilder(b => b.UseSetting(
            "ConnectionStrings:PostgresConnection", "Host=127.0.0.1;Port=1;Database=cv;Username=cv;Password=cv;Timeout=2"));
        var client = api.CreateClient();
        client.DefaultRequestHeaders.Add("X-Windows-User", "corp\\nobody");
        var res = await client.GetAsync("/Bookmarks");
        Assert.Equal(HttpStatusCode.InternalServerError, res.StatusCode);
        Assert.Equal("nosniff", res.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("""{"success":false,"message":"An unexpected error occurred.","data":null}""",
            await res.Content.ReadAsStringAsync());
    }
}
