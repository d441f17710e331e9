/*
 * Stores adverts for two audiences: a user gets today's advert and can dismiss one, while admins
 * list, read and update them. IAdvertService has the same five methods with the same signatures.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IAdvertRepository
{
    Task<AdvertDto> GetTodayAsync(string authUser, CancellationToken ct = default);
    Task DismissAsync(int advertId, string authUser, CancellationToken ct = default);
    Task<IReadOnlyList<AdvertAdminDto>> ListAdminAsync(CancellationToken ct = default);
    Task<AdvertAdminDto?> GetAdminAsync(int advertId, CancellationToken ct = default);
    /// <summary>False when there is no such advert.</summary>
    Task<bool> UpdateAdminAsync(int advertId, AdvertAdminUpdateDto update, CancellationToken ct = default);
}
