/*
 * Reads a user's unread alerts and marks every alert read, keyed by the auth user id.
 */
using Application.Dtos;

namespace Application.RepositoryInterfaces;

public interface IAlertRepository
{
    Task<List<AlertDto>> GetUnreadAsync(string authUserId, CancellationToken ct);
    Task MarkAllReadAsync(string authUserId, CancellationToken ct);
}
