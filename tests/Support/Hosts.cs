using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;

namespace Tests.Support;

/// <summary>The web API as its Program.cs composes it, against the database that
/// ConnectionStrings__PostgresConnection (or appsettings.json) names.</summary>
public sealed class ApiHost : WebApplicationFactory<DI.Auth.ServerEdition>
{
    /// <summary>A client that the Windows sign-in stand-in signs in as <paramref name="windowsUser"/>
    /// (none: not signed in).</summary>
    public HttpClient As(string? windowsUser)
    {
        var client = CreateClient();
        if (windowsUser is not null) client.DefaultRequestHeaders.Add("X-Windows-User", windowsUser);
        return client;
    }
}

/// <summary>The Desktop program as its Program.cs composes it.</summary>
public sealed class DesktopHost : WebApplicationFactory<GALLANIX.Desktop.Auth.DesktopEdition>;

public static class Db
{
    public static string ConnectionString =>
        Environment.GetEnvironmentVariable("ConnectionStrings__PostgresConnection")
        ?? "Host=localhost;Port=5432;Database=cv;Username=cv;Password=cv";

    public static async Task ExecAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public static async Task<T?> ScalarAsync<T>(string sql, params (string Name, object? Value)[] args)
    {
        await using var conn = new NpgsqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var v = await cmd.ExecuteScalarAsync();
        return v is null or DBNull ? default : (T)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    /// <summary>Grants a Windows account (upper-cased, as AuthRepository stores it) a role.</summary>
    public static Task GrantAsync(string authUser, int roleId, int? maxRoleId = null, bool actor = false)
        => ExecAsync("""
            DELETE FROM a_user WHERE auth_user = @u;
            INSERT INTO a_user (auth_user, barea, granted, name, roleid, maxroleid, actor) VALUES (@u, '%', true, @u, @r, @m, @a)
            """, ("u", authUser.ToUpperInvariant()), ("r", roleId), ("m", maxRoleId ?? roleId), ("a", actor));
}

public static class Responses
{
    /// <summary>A successful answer's JSON body; a failed answer fails the test with its status and body.</summary>
    public static async Task<System.Text.Json.JsonElement> JsonAsync(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode} {await res.Content.ReadAsStringAsync()}");
        return await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<System.Text.Json.JsonElement>(res.Content);
    }
}
