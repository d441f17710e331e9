/*
 * Passes each advert call straight to the advert repository, with no checks or state of its own.
 * The user-facing calls (today's advert, dismissal) take the authenticated user, and the admin
 * calls work by advert id.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;

namespace Service.Services;

/// <summary>The startup advert — today's one for a user, its dismissal,
/// and its admin editing.</summary>
public sealed class AdvertService : IAdvertService
{
    private readonly IAdvertRepository _repo;
    public AdvertService(IAdvertRepository repo) => _repo = repo;

    public Task<AdvertDto> GetTodayAsync(string authUser, CancellationToken ct = default)
        => _repo.GetTodayAsync(authUser, ct);

    /// <summary>
    /// Both the advert id and the user are passed through unchanged, and the repository decides
    /// what a dismissal records.
    /// </summary>
    public Task DismissAsync(int advertId, string authUser, CancellationToken ct = default)
        => _repo.DismissAsync(advertId, authUser, ct);

    public Task<IReadOnlyList<AdvertAdminDto>> ListAdminAsync(CancellationToken ct = default)
        => _repo.ListAdminAsync(ct);

    public Task<AdvertAdminDto?> GetAdminAsync(int advertId, CancellationToken ct = default)
        => _repo.GetAdminAsync(advertId, ct);

    /// <summary>
    /// The bool comes straight from the repository; this layer gives it no extra meaning.
    /// </summary>
    public Task<bool> UpdateAdminAsync(int advertId, AdvertAdminUpdateDto update, CancellationToken ct = default)
        => _repo.UpdateAdminAsync(advertId, update, ct);
}
