/*
 * Mirrors IAdvertRepository method for method: today's advert and dismissal for a user, and the
 * admin list, read and update.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IAdvertService
{
    Task<AdvertDto> GetTodayAsync(string authUser, CancellationToken ct = default);
    Task DismissAsync(int advertId, string authUser, CancellationToken ct = default);
    Task<IReadOnlyList<AdvertAdminDto>> ListAdminAsync(CancellationToken ct = default);
    Task<AdvertAdminDto?> GetAdminAsync(int advertId, CancellationToken ct = default);
    Task<bool> UpdateAdminAsync(int advertId, AdvertAdminUpdateDto update, CancellationToken ct = default);
}
