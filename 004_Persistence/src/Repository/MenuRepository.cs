using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class MenuRepository : IMenuRepository
{
    public Task SetPagePinAsync(string authUserId, string name, string url, bool pinned, CancellationToken ct = default) => throw new NotImplementedException();
}
