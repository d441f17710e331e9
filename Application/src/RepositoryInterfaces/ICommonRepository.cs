using Application.Edit;

namespace Application.RepositoryInterfaces;

/// <summary>The generic record editor's reads and writes.</summary>
public interface ICommonRepository
{
    /// <summary>The edit form of a record, as JSON; null when there is none.</summary>
    Task<string?> GetEditJsonAsync(string refId, string recordId, string userId, int roleId, string? setName);

    /// <summary>The control mark on the row the identity names; null when the row is not controlled.</summary>
    Task<ControlledRow?> GetControlledRowAsync(string tableRef, IReadOnlyDictionary<string, string> identity);

    Task DeleteEditRecordAsync(string tableRef, string identityField, string recordId);

    /// <summary>Writes an edit form's payload, given as JSON.</summary>
    Task ExecuteEditAsync(string json);

    Task<int> MakeControlledItemAsync(string tableRef, string recordId, bool controlled);

    Task MakeControlledTableItemsAsync(string tableRef);

    /// <summary>The columns of a table held back to developers.</summary>
    Task<IEnumerable<string>> GetDevOnlyColumnsAsync(string tableRef);
}
