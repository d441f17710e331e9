/*
 * Forwards reading unread alerts and marking all alerts read to the unit of work's Alerts
 * repository, passing the user id and token unchanged.
 */
using Application.Dtos;
using Application.ServiceInterfaces;
using Application.UnitOfWorkInterfaces;
namespace Service.Services
{
public sealed class AlertService : IAlertService
{
    private readonly ICVUnitOfWork _uow;

    public AlertService(ICVUnitOfWork uow)
        => _uow = uow;

    public Task<List<AlertDto>> GetUnreadAsync(string authUserId, CancellationToken ct)
        => _uow.Alerts.GetUnreadAsync(authUserId, ct);

    public Task MarkAllReadAsync(string authUserId, CancellationToken ct)
        => _uow.Alerts.MarkAllReadAsync(authUserId, ct);
}
}
