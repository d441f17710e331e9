/*
 * Manages ClearVisibility access rows in a_user with Dapper over Npgsql, and each public method
 * opens and disposes its own connection through OpenAsync. GrantAsync works in one transaction
 * behind an advisory lock. It either grants the existing row for the sign-in, or looks up the
 * Person, inserts a granted row and logs the grant through cv_comment_add. GetRolesAsync and
 * SignInTakenAsync are single reads. NoteRoleChangeAsync writes a comment that names both roles.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;

using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

/// <summary>
/// ClearVisibility access grants at a business (a_user table).
/// Grant a named Person access (reused on repeat, idempotent), read a user's ClearVisibility
/// role, check whether a sign-in is already in use, and note a role change on a user's comment stream.
/// Raw SQL; RoleId is stored ON the user row.
/// </summary>
public sealed class CvUserRepository : ICvUserRepository
{
    private readonly PgConnectionFactory _pg;

    public CvUserRepository(PgConnectionFactory pg)
    {
        _pg = pg;
    }

    /// <summary>
    /// Returns a connection that is already open; the caller owns it and disposes it with await
    /// using.
    /// </summary>
    private async Task<Npgsql.NpgsqlConnection> OpenAsync(CancellationToken ct)
    {
        var conn = _pg.Create();
        await conn.OpenAsync(ct);
        return conn;
    }

    public async Task<CvUserRolesDto?> GetRolesAsync(int cvUserId, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        // Returns null when no row has the id; a NULL roleid reads as 0 and a NULL maxroleid as 3.
        return await conn.QueryFirstOrDefaultAsync<CvUserRolesDto>(new CommandDefinition(
            "SELECT coalesce(roleid, 0) AS RoleId, coalesce(maxroleid, 3) AS MaxRoleId FROM a_user WHERE userid = @Id",
            new { Id = cvUserId }, cancellationToken: ct));
    }

    public async Task<bool> SignInTakenAsync(string signIn, int? exceptCvUserId, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        // The citext cast compares without regard to case, so a trimmed " Ann " matches "ann". IS
        // DISTINCT FROM with a null @Except excludes no row; with an id, that user's own row does
        // not count as taken.
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(@"
            SELECT EXISTS (SELECT 1 FROM a_user
                            WHERE auth_user = @SignIn::citext
                              AND userid IS DISTINCT FROM @Except)",
            new { SignIn = signIn.Trim(), Except = exceptCvUserId }, cancellationToken: ct));
    }

    public async Task<CvUserGrantResultDto?> GrantAsync(string personUserId, string signIn, string grantedBy, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        // Serialize first-time grants: two submits for the same sign-in must not insert twice.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The lock key is one fixed hash, so every grant waits on every other, not only grants for
        // the same sign-in. The lock is released at commit or rollback.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('cv-user-grant'))", transaction: tx, cancellationToken: ct));

        // When several rows share the sign-in, a granted row wins, then the lowest userid.
        var existing = await conn.QueryFirstOrDefaultAsync<int?>(new CommandDefinition(@"
            SELECT userid FROM a_user WHERE auth_user = @SignIn::citext
             ORDER BY coalesce(granted, false) DESC, userid LIMIT 1",
            new { SignIn = signIn }, transaction: tx, cancellationToken: ct));
        // On this path the result is Created = false even if the row was ungranted until now. No
        // comment is written, and personUserId and grantedBy are unused.
        if (existing is int id)
        {
            // A row that is not granted yet, such as a pending request, is granted now.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE a_user SET granted = true WHERE userid = @Id AND granted IS NOT TRUE",
                new { Id = id }, transaction: tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
            // Already an access account for this sign-in — report it as the access.
            return new CvUserGrantResultDto { CvUserId = id, Created = false };
        }

        // Returns blank username or email as empty strings, not null.
        var person = await conn.QueryFirstOrDefaultAsync<PersonRow?>(new CommandDefinition(@"
            SELECT coalesce(username::text, '') AS UserName, coalesce(email::text, '') AS Email
              FROM ""user"" WHERE userid = @UserId::citext LIMIT 1",
            new { UserId = personUserId }, transaction: tx, cancellationToken: ct));
        if (person is null)
        {
            await tx.RollbackAsync(ct);
            return null; // no such Person
        }

        // barea '%', actor false and an empty note are fixed for each new grant. The granted role
        // is stored as both the current and the maximum role, and the name falls back to
        // personUserId when the username is blank.
        var newId = await conn.ExecuteScalarAsync<int>(new CommandDefinition(@"
            INSERT INTO a_user (auth_user, barea, granted, name, email, roleid, maxroleid, actor, requested, note)
            VALUES (@SignIn, '%', true, @Name, @Email, @Role, @Role, false, current_date, '')
            RETURNING userid",
            new { SignIn = signIn, Name = string.IsNullOrWhiteSpace(person.UserName) ? personUserId : person.UserName,
                  Email = person.Email, Role = CvUserEditRules.GrantedRole }, transaction: tx, cancellationToken: ct));
        // Runs inside the same transaction, so an error here leaves the insert uncommitted and
        // disposal rolls it back. The role name falls back to 'Team' when a_role has no match.
        await conn.ExecuteAsync(new CommandDefinition(@"
            SELECT cv_comment_add('A_User', @Id::text, '', @Author,
                   'ClearVisibility access granted with the ' || coalesce((SELECT name::text FROM a_role WHERE roleid = @Role), 'Team') || ' role.')",
            new { Id = newId, Author = grantedBy, Role = CvUserEditRules.GrantedRole }, transaction: tx, cancellationToken: ct));

        await tx.CommitAsync(ct);
        return new CvUserGrantResultDto { CvUserId = newId, Created = true };
    }

    public async Task NoteRoleChangeAsync(int cvUserId, string what, int fromRoleId, int toRoleId, string author, CancellationToken ct)
    {
        await using var conn = await OpenAsync(ct);
        // Runs outside any transaction. A role id missing from a_role shows as its number, for
        // example what "Role", from 2, to 5 gives "Role changed from 2 to 5."
        await conn.ExecuteAsync(new CommandDefinition(@"
            SELECT cv_comment_add('A_User', @Id::text, '', @Author,
                   @What || ' changed from ' || coalesce((SELECT name::text FROM a_role WHERE roleid = @From), @From::text)
                   || ' to ' || coalesce((SELECT name::text FROM a_role WHERE roleid = @To), @To::text) || '.')",
            new { Id = cvUserId, What = what, Author = author, From = fromRoleId, To = toRoleId }, cancellationToken: ct));
    }

    /// <summary>
    /// Receives the Person query's two columns; the defaults keep both properties non-null.
    /// </summary>
    private sealed class PersonRow
    {
        public string UserName { get; set; } = "";
        public string Email { get; set; } = "";
    }
}
