using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>The generic record editor: its forms, saves and control marks.</summary>
public interface IEditService
{
    /// <summary>The edit form JSON of a record, with the editing rules applied.</summary>
    Task<string?> GetEditDataAsync(string refId, string recordId, string userId, int roleId,
        Func<Task<bool>> isDevMode, string? setName = null);

    Task<int> MakeControlledItemAsync(string tableRef, string recordId, bool controlled);

    Task MakeControlledTableItemsAsync(string tableRef);

    /// <summary>Saves an edit form's payload and says where to go next.</summary>
    Task<EditSaveResult> SaveAsync(Dictionary<string, string> payload, Func<Task<bool>> isDevMode);
}
