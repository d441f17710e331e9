/*
 * Mirrors IAlertRepository: unread alerts for a user, and marking them all read.
 */
using Application.Dtos;

namespace Application.ServiceInterfaces;

public interface IAlertService
{
    Task<List<AlertDto>> GetUnreadAsync(string authUserId, CancellationToken ct);
    Task MarkAllReadAsync(string authUserId, CancellationToken ct);
}
