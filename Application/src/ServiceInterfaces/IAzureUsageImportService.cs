using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Loads an Azure usage file, then runs the Azure pipe over it.</summary>
public interface IAzureUsageImportService
{
    Task<AzureUsageImportResultDto> LoadAsync(Stream file, string fileName, CancellationToken ct = default);

    /// <summary><paramref name="onPipeRun"/> gets each pipe run id as it becomes known.</summary>
    Task<AzureUsageProcessResultDto> ProcessAsync(Action<Guid> onPipeRun, CancellationToken ct = default);
}
