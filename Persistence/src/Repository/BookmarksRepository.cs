/*
 * Reads and writes one user's bookmark rows in a_bookmark with Dapper, opening a fresh connection
 * from the factory for each call. Every read and the delete filter on auth_user compared as
 * citext, so the user name matches regardless of case, and a get or delete by the id of another
 * user's row finds or removes nothing. Both reads map rows onto BookmarkDto through the shared
 * column aliases.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>Users' saved places in a_bookmark; every call is bound to the user that owns them.</summary>
public sealed class BookmarksRepository : IBookmarksRepository
{
    /// <summary>
    /// Aliases each column to its BookmarkDto property name so Dapper can map the rows; GetAllAsync
    /// and GetAsync share it.
    /// </summary>
    private const string Columns = "bookmarkid AS Id, title AS Title, url AS Url, marker AS Marker, created AS Created";

    private readonly PgConnectionFactory _pg;

    public BookmarksRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Newest first, with bookmarkid breaking ties between rows created at the same instant so the
    /// order is stable; a top of 10 returns at most ten rows, a top of -1 returns all of them.
    /// </summary>
    public async Task<List<BookmarkDto>> GetAllAsync(string user, int top, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // A top below zero reads as no limit, as LIMIT NULL does.
        return (await conn.QueryAsync<BookmarkDto>(new CommandDefinition(
            $"SELECT {Columns} FROM a_bookmark WHERE auth_user = @user::citext ORDER BY created DESC, bookmarkid DESC LIMIT @top",
            new { user, top = top < 0 ? (int?)null : top }, cancellationToken: ct))).AsList();
    }

    public async Task<int> CountAsync(string user, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // count(*) is cast to int so the scalar matches the int that ExecuteScalarAsync reads.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM a_bookmark WHERE auth_user = @user::citext", new { user }, cancellationToken: ct));
    }

    public async Task DeleteAsync(string user, int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // An id that does not exist or belongs to another user deletes no row and raises no error.
        await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM a_bookmark WHERE bookmarkid = @id AND auth_user = @user::citext", new { id, user }, cancellationToken: ct));
    }

    public async Task<int> CreateAsync(string user, string title, string url, bool marker, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // RETURNING hands back the new bookmarkid as the scalar result; the user name is written
        // as given, without the citext cast the reads use.
        return await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "INSERT INTO a_bookmark (auth_user, title, url, marker) VALUES (@user, @title, @url, @marker) RETURNING bookmarkid",
            new { user, title, url, marker }, cancellationToken: ct));
    }

    public async Task<BookmarkDto?> GetAsync(string user, int id, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        // Yields null when no row has this id for this user.
        return await conn.QuerySingleOrDefaultAsync<BookmarkDto>(new CommandDefinition(
            $"SELECT {Columns} FROM a_bookmark WHERE bookmarkid = @id AND auth_user = @user::citext",
            new { id, user }, cancellationToken: ct));
    }
}
