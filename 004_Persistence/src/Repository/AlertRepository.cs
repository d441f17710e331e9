using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class AlertRepository : IAlertRepository
{
    public Task<List<AlertDto>> GetUnreadAsync(string authUserId, CancellationToken ct) => throw new NotImplementedException();
    public Task MarkAllReadAsync(string authUserId, CancellationToken ct) => throw new NotImplementedException();
}
