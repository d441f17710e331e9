using Application.Dtos;
using Application.Edit;
using Application.RepositoryInterfaces;

namespace Persistence.Repository;

// PLACEHOLDER until its job's issue writes it.
public sealed class CommonRepository : ICommonRepository
{
    public Task<string?> GetEditJsonAsync(string refId, string recordId, string userId, int roleId, string? setName) => throw new NotImplementedException();
    public Task<ControlledRow?> GetControlledRowAsync(string tableRef, IReadOnlyDictionary<string, string> identity) => throw new NotImplementedException();
    public Task DeleteEditRecordAsync(string tableRef, string identityField, string recordId) => throw new NotImplementedException();
    public Task ExecuteEditAsync(string json) => throw new NotImplementedException();
    public Task<int> MakeControlledItemAsync(string tableRef, string recordId, bool controlled) => throw new NotImplementedException();
    public Task MakeControlledTableItemsAsync(string tableRef) => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetDevOnlyColumnsAsync(string tableRef) => throw new NotImplementedException();
}
