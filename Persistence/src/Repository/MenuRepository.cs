using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>The pages a user has pinned to the menu (a_menuuserpin).</summary>
public sealed class MenuRepository : IMenuRepository
{
    private readonly PgConnectionFactory _pg;

    public MenuRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Pins the url for the user under the name, once; unpinning removes the user's pins of that
    /// url. The url is matched without case, as RegisterRepository matches pins.
    /// </summary>
    public async Task SetPagePinAsync(string authUserId, string name, string url, bool pinned, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var sql = pinned
            ? """
              INSERT INTO a_menuuserpin (authuserid, name, url)
              SELECT @authUserId, @name, @url
              WHERE  NOT EXISTS (SELECT 1 FROM a_menuuserpin WHERE authuserid = @authUserId::citext AND lower(url) = lower(@url))
              """
            : "DELETE FROM a_menuuserpin WHERE authuserid = @authUserId::citext AND lower(url) = lower(@url)";
        await conn.ExecuteAsync(new CommandDefinition(sql, new { authUserId, name, url }, cancellationToken: ct));
    }
}
