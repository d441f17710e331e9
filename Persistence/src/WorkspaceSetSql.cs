using Application.Dtos;
using Npgsql;

namespace Persistence;

/// <summary>
/// The workspace set is every collection of the _ClipBoards class with a non-blank auth_user.
/// OwnerAsync answers ownership in SQL, so every call site shares one definition.
/// </summary>
internal static class WorkspaceSetSql
{
    private const string InWorkspaceClass =
        "c.collectionclassid IN (SELECT ws.collectionclassid FROM a_collectionclass ws " +
        "WHERE ws.classref = '_ClipBoards') " +
        "AND btrim(coalesce(c.auth_user, '')) <> ''";

    /// <summary>Drop-in predicate fragment for queries that list only other users' workspace collections.</summary>
    public const string OthersSet = "(" + InWorkspaceClass + " AND c.auth_user <> @WsUser::citext)";

    public static async Task<WorkspaceSetOwner> OwnerAsync(
        NpgsqlConnection conn, long collectionId, string? authUser, CancellationToken ct = default)
    {
        // An id of zero returns without querying.
        if (collectionId == 0) return WorkspaceSetOwner.NotWorkspace;
        // The CASE gives 1 when auth_user matches the caller and 2 for another user. Its value is
        // cast straight to WorkspaceSetOwner, so those numbers must keep lining up with the enum.
        await using var cmd = new NpgsqlCommand(
            $"SELECT CASE WHEN NOT ({InWorkspaceClass}) THEN 0             WHEN c.auth_user = @WsUser::citext THEN 1 ELSE 2 END FROM a_collection c WHERE c.collectionid = @WsCid", conn);
        cmd.Parameters.AddWithValue("@WsCid",  collectionId);
        // A null user becomes an empty string. Blank auth_user rows are outside the set, so such a
        // caller never gets 1.
        cmd.Parameters.AddWithValue("@WsUser", authUser ?? "");
        // A missing collection row gives null, which falls back to NotWorkspace.
        return await cmd.ExecuteScalarAsync(ct) is int v
            ? (WorkspaceSetOwner)v : WorkspaceSetOwner.NotWorkspace;
    }
}
