/*
 * Signs in to an in-process web host as named accounts after writing their roles straight into the
 * shared database, then checks the status each route returns. One test removes every role-5
 * account and turns FirstUse on to see the first caller become admin, and restores the property
 * afterward. The last test calls IAuthService from a scope of the same host, where each step
 * relies on the role switch made before it.
 */
using System.Net;
using System.Text.Json;
using Application.ServiceInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Tests.Support;

namespace Tests;

/// <summary>Sign-in, roles and policies of the web API, and AuthService through its container.</summary>
public class AuthTests
{
    [Fact]
    public async Task Policies_follow_the_role_that_AuthService_resolves()
    {
        // 4 reaches /files/targets but not /files, 5 reaches both, and 0 stays an End User.
        await Db.GrantAsync("corp\\auth_editor", 4);
        await Db.GrantAsync("corp\\auth_admin", 5);
        await Db.GrantAsync("corp\\auth_enduser", 0);
        using var api = new ApiHost();

        var editor = api.As("corp\\auth_editor");
        Assert.Equal(HttpStatusCode.OK, (await editor.GetAsync("/files/targets")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync("/files")).StatusCode);

        var admin = api.As("corp\\auth_admin");
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/files/targets")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/files")).StatusCode);

        // A role granted under a lower-case account, as the A_User edit form stores it, is found.
        await Db.ExecAsync("""
            DELETE FROM a_user WHERE auth_user = @u;
            INSERT INTO a_user (auth_user, barea, granted, name, roleid, maxroleid, actor) VALUES (@u, '%', true, @u, 5, 5, false)
            """, ("u", "corp\\auth_lower"));
        // The row is stored lower-case and requested in mixed case, so the lookup has to ignore
        // case to give OK.
        Assert.Equal(HttpStatusCode.OK, (await api.As("Corp\\Auth_Lower").GetAsync("/files")).StatusCode);

        // A granted account with role 0, and an account nobody granted, are End Users.
        foreach (var who in new[] { "corp\\auth_enduser", "corp\\auth_stranger" })
        {
            // An account with no a_user row gets the same Forbidden body as one granted role 0.
            var res = await api.As(who).GetAsync("/Bookmarks");
            Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
            Assert.Contains("End Users can use the Activity Monitor only.", await res.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task The_first_account_of_an_empty_site_becomes_its_admin_once()
    {
        // With no role-5 account left the site has no admin, which is the state FirstUse acts on.
        await Db.ExecAsync("DELETE FROM a_user WHERE roleid >= 5; SELECT setglobalproperty('FirstUse', '1')");
        try
        {
            using var api = new ApiHost();
            Assert.Equal(HttpStatusCode.OK, (await api.As("corp\\auth_first").GetAsync("/files")).StatusCode);
            // The site has its admin now: a second newcomer stays an End User.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.As("corp\\auth_second").GetAsync("/files")).StatusCode);
        }
        finally
        {
            // FirstUse is site-wide in the shared database, so it is reset even when an assertion
            // fails.
            await Db.ExecAsync("SELECT setglobalproperty('FirstUse', '0')");
        }
    }

    [Fact]
    public async Task AuthService_resolves_roles_switches_and_refuses_what_the_code_refuses()
    {
        // The actor may rise to 5. The plain account has neither the actor flag nor a higher
        // ceiling.
        await Db.GrantAsync("corp\\auth_actor", 4, maxRoleId: 5, actor: true);
        await Db.GrantAsync("corp\\auth_plain", 4);
        using var api = new ApiHost();
        using var scope = api.Services.CreateScope();
        var auth = scope.ServiceProvider.GetRequiredService<IAuthService>();
        var ct = CancellationToken.None;

        var me = await auth.GetMeAsync("corp\\auth_actor", ct);
        // The account comes back upper-cased, and AuthUserId is the part after the backslash.
        Assert.Equal(("CORP\\AUTH_ACTOR", "AUTH_ACTOR", 4, true, "multiuser"),
            (me.AuthUser, me.AuthUserId, me.RoleId, me.CanEdit, me.Tier));

        var roles = await auth.GetAvailableRolesAsync("corp\\auth_actor", ct);
        Assert.Equal(5, roles.Max(r => r.RoleId));
        await auth.SwitchRoleAsync("corp\\auth_actor", 5, ct);
        Assert.True((await auth.GetMeAsync("corp\\auth_actor", ct)).IsAdmin);
        // 6 is above the actor's maxRoleId, and the plain account is refused even its own role 4.
        // The actor holds role 5 from here on.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SwitchRoleAsync("corp\\auth_actor", 6, ct));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SwitchRoleAsync("corp\\auth_plain", 4, ct));

        // No hub key in this build: a dev key is refused before anything is stored.
        var apply = await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.ApplyDevKeyAsync("corp\\auth_actor", "{}", ct));
        Assert.Contains("no signing key", apply.Message);
        Assert.False((await auth.GetDevKeyInfoAsync("corp\\auth_actor", ct)).HasLiveKey);
        // With no key applied, revoking one's own key reports false, while naming another account
        // throws.
        Assert.False(await auth.RevokeDevKeyAsync("corp\\auth_actor", null, ct));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.RevokeDevKeyAsync("corp\\auth_actor", "corp\\auth_plain", ct));

        // proplus resolves to professional, real ends the simulation with null, and a non-actor
        // may not simulate at all.
        Assert.Equal("professional", await auth.ValidateSimulatedModeAsync("corp\\auth_actor", "proplus", ct));
        Assert.Null(await auth.ValidateSimulatedModeAsync("corp\\auth_actor", "real", ct));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.ValidateSimulatedModeAsync("corp\\auth_plain", "community", ct));
        Assert.Equal("community", (await auth.GetMeAsync("corp\\auth_actor", ct, simulatedModeKey: "community")).Tier);

        // Not a master site: the other edition can't be previewed.
        Assert.False(await auth.CanPreviewEditionAsync(ct));
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => auth.ValidateSimulatedEditionAsync("corp\\auth_actor", "desktop", ct));
    }
}
