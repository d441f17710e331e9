using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Pipes (a_pipe): ordered steps run one after another.</summary>
public interface IPipeService
{
    Task<IReadOnlyList<PipeSummaryDto>> ListPipesByTypeAsync(string pipeType, CancellationToken ct = default);
    Task<PipeDto?> GetAsync(int pipeId, CancellationToken ct = default);

    /// <summary>
    /// Runs a pipe now; <paramref name="onEventStart"/> gets each event id as it starts and
    /// <paramref name="onEventDone"/> its outcome. Null when the pipe is not found.
    /// </summary>
    Task<PipeRunDto?> RunPipeNowAsync(int pipeId, string trigger, CancellationToken ct,
        Action<int>? onEventStart = null, Action<EventRunResultDto>? onEventDone = null, string? author = null);

    Task<PipeRunDto?> GetRunAsync(Guid runId, CancellationToken ct = default);
}
