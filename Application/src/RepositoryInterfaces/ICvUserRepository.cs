using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>User accounts and their roles.</summary>
public interface ICvUserRepository
{
    /// <summary>An account's roles; null when there is no such account.</summary>
    Task<CvUserRolesDto?> GetRolesAsync(int cvUserId, CancellationToken ct = default);

    /// <summary>Whether another account than the one given already signs in this way.</summary>
    Task<bool> SignInTakenAsync(string signIn, int? exceptCvUserId, CancellationToken ct = default);

    /// <summary>Notes a role change on the account's comments.</summary>
    Task NoteRoleChangeAsync(int cvUserId, string what, int fromRoleId, int toRoleId, string author, CancellationToken ct = default);
}
