using Application.Dtos;

namespace Application.RepositoryInterfaces;

/// <summary>Pipes (a_pipe) and their ordered steps (a_pipestep).</summary>
public interface IPipeRepository
{
    Task<IReadOnlyList<PipeSummaryDto>> ListByTypeAsync(string pipeType, CancellationToken ct = default);

    /// <summary>The pipe with its steps and its name; null when there is no such pipe.</summary>
    Task<(PipeDto Pipe, string Name)?> GetAsync(int pipeId, CancellationToken ct = default);

    /// <summary>The active pipe that loads from the source table (first by priority); null when none.</summary>
    Task<int?> FindActiveForSourceAsync(string sourceTable, CancellationToken ct = default);
}
