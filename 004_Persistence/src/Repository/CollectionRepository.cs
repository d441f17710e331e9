using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class CollectionRepository : ICollectionRepository
{
    public Task<string?> GetClassRefAsync(int classId) => throw new NotImplementedException();
    public Task<(int Order, string Cref)> GetNewCollectionDefaultsAsync(int? classId, string? cref) => throw new NotImplementedException();
}
