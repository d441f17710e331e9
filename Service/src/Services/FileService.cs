/*
 * Serves the Files page; most calls pass straight through to the file ingestion repository. A
 * plain load, or a reprocess of an archived file, runs the table's active pipe inside the request
 * and writes the outcome onto the returned result. A mapped load reports progress to the import
 * run tracker under a run id and turns the pipe's events into numbered tracker steps. It then
 * answers the request and runs the pipe on a background task in a new service scope. The outcome
 * of that background run reaches the user only through the tracker and a posted alert.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// The Files page over <see cref="IFileIngestionRepository"/>. A load with <c>fireEvent</c> runs the active
/// pipe of its table: in the request for a raw load, after the response for a mapped load, whose progress
/// the <see cref="IImportRunTracker"/> carries.
/// </summary>
public sealed class FileService : IFileService
{
    private readonly IFileIngestionRepository _repo;
    private readonly IPipeRepository _pipeRepo;
    private readonly IPipeService _pipes;
    private readonly ICollectionService _events;
    private readonly IImportRunTracker _tracker;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<FileService> _log;

    public FileService(IFileIngestionRepository repo, IPipeRepository pipeRepo, IPipeService pipes, ICollectionService events,
        IImportRunTracker tracker, IServiceScopeFactory scopes, ILogger<FileService> log)
    {
        _repo = repo;
        _pipeRepo = pipeRepo;
        _pipes = pipes;
        _events = events;
        _tracker = tracker;
        _scopes = scopes;
        _log = log;
    }

    public Task<IReadOnlyList<FileStoreItemDto>> ListFilesAsync(int take, CancellationToken ct = default)
        => _repo.ListFilesAsync(take, ct);

    public Task<IReadOnlyList<UploadErrorDto>> GetErrorsAsync(int take, CancellationToken ct = default)
        => _repo.GetErrorsAsync(take, ct);

    public Task<IReadOnlyList<UploadTargetOptionDto>> GetUploadTargetsAsync(CancellationToken ct = default)
        => _repo.GetUploadTargetsAsync(ct);

    public Task<bool> ClearSavedFilterAsync(string sourceTable, CancellationToken ct = default)
        => _repo.ClearSavedFilterAsync(sourceTable, ct);

    public Task<bool> DeleteFileAsync(int id, bool dropTable, CancellationToken ct = default)
        => _repo.DeleteFileAsync(id, dropTable, ct);

    public Task<FileParseResponseDto> ParseForMappingAsync(string sourceTable, Stream content, string fileName, long length,
        CancellationToken ct = default)
        => _repo.ParseAsync(content, fileName, sourceTable, length, ct);

    public Task<DataUploadValueCheckResponseDto> CheckValuesForMappingAsync(string sourceTable, Stream content, string fileName,
        long length, List<DataUploadMappingEntryDto> mappings, CancellationToken ct = default, ImportRowFilterDto? rowFilter = null)
        => _repo.CheckUploadValuesAsync(content, length, sourceTable, fileName, mappings, rowFilter!, ct);

    public Task<ImportFilterValuesResponseDto> FilterValuesAsync(string sourceTable, Stream content, string fileName, long length,
        CancellationToken ct = default)
        => _repo.GetImportFilterValuesAsync(fileName, content, length, sourceTable, ct);

    /// <summary>
    /// The pipe runs only when the load succeeded and fireEvent is set; otherwise the repository's
    /// result is returned unchanged.
    /// </summary>
    public async Task<FileIngestResultDto> IngestAsync(string fileName, Stream content, long length, bool fireEvent,
        string origin, string userId, CancellationToken ct = default)
    {
        var result = await _repo.IngestAsync(fileName, content, length, ct);
        return !result.Success || !fireEvent ? result : await RunPipeAsync(result, origin, userId, ct);
    }

    /// <summary>Runs the active pipe of the loaded table, if any, in the request, and reports it on the result.</summary>
    private async Task<FileIngestResultDto> RunPipeAsync(FileIngestResultDto result, string origin, string userId,
        CancellationToken ct)
    {
        // The active pipe is looked up by the table that the load went into. If there is none, the
        // result is returned untouched.
        var pipeId = await _pipeRepo.FindActiveForSourceAsync(result.TableName, ct);
        if (pipeId is null) return result;
        var run = await _pipes.RunPipeNowAsync(pipeId.Value, origin, ct, author: userId);
        // EventFired is set once a pipe is found, whether or not its run succeeds; Describe then
        // adds the outcome to Message.
        result.EventFired = true;
        Describe(result, run);
        return result;
    }

    public async Task<FileIngestResultDto> IngestMappedAsync(string fileName, Stream content, long length, string sourceTable,
        List<DataUploadMappingEntryDto> mappings, bool fireEvent, string origin, string userId, string? clientRunId,
        int? knownTotalRows, CancellationToken ct = default, string? productKey = null, MappedIngestOptionsDto? options = null)
    {
        // The client's own run id, when given, is the tracker key, so the client knows the id
        // before the load finishes; otherwise the tracker makes one.
        var runId = _tracker.BeginStaging(clientRunId, sourceTable);
        // Progress starts at 0 rows with the total the caller already knew, which may be null.
        _tracker.ReportStagingProgress(runId, "Reading the file", 0, knownTotalRows);
        FileIngestResultDto result;
        try
        {
            // Each progress report from the repository goes to the tracker, and a null total falls
            // back to knownTotalRows.
            result = await _repo.IngestMappedFileAsync(content, length, fileName, sourceTable, mappings!, options, productKey, ct,
                (label, done, total) => _tracker.ReportStagingProgress(runId, label, done, total ?? knownTotalRows));
        }
        catch (Exception ex)
        {
            // Any exception marks the run failed in the tracker with a fixed message, is logged
            // with its details, and is then thrown on to the caller.
            _tracker.Fail(runId, "The file could not be loaded.");
            _log.LogError(ex, "Mapped load {RunId} of {FileName} into {Table} failed", runId, fileName, sourceTable);
            throw;
        }
        if (!result.Success)
        {
            // A load that reports failure without throwing fails the run with its errors joined by
            // spaces, and returns those errors.
            _tracker.Fail(runId, string.Join(" ", result.Errors));
            return result;
        }

        // Without fireEvent, or with no active pipe for the table, the run completes here and no
        // pipe runs.
        var pipeId = fireEvent ? await _pipeRepo.FindActiveForSourceAsync(sourceTable, ct) : null;
        if (pipeId is null)
        {
            _tracker.Complete(runId, result);
            return result;
        }
        result.EventFired = true;

        // The pipe's events become the run's numbered steps, in the order the pipe runs them.
        var steps = (await _pipes.GetAsync(pipeId.Value, ct))?.Steps ?? [];
        // A pipe that cannot be read gives no steps and so an empty plan. Each plan entry is one
        // event, so a step whose target has three events becomes three tracker steps.
        var plan = await _events.GetChainEventPlanAsync(steps.OrderBy(s => s.Position)
            .Select(s => (PipeStepDto.Kind(s.TargetType), s.TargetId)).ToList(), ct);
        // The tracker steps are set before the background run starts, so the indices that
        // StartStep receives land on them.
        _tracker.BeginChainSteps(runId, plan.Select(p => (p.TargetType, p.TargetId, p.Label)).ToList());

        // The request is answered before the pipe runs, so the run takes its own scope and no request token.
        var outcome = new FileIngestResultDto
        {
            Success = true, FileName = result.FileName, TableName = result.TableName, ColumnCount = result.ColumnCount,
            RowsLoaded = result.RowsLoaded, Message = result.Message, EventFired = true,
        };
        // The task is not awaited, so its errors are handled only by the catch inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var scope = _scopes.CreateScope();
                var pipes = scope.ServiceProvider.GetRequiredService<IPipeService>();
                // step counts events across the whole pipe in plan order. The first onEventStart
                // raises it from -1 to 0, and onEventDone reports on the same index. Example: a
                // pipe whose first step has two events and whose second has one gives indices 0, 1
                // and 2.
                var step = -1;
                var run = await pipes.RunPipeNowAsync(pipeId.Value, origin, CancellationToken.None,
                    _ => _tracker.StartStep(runId, ++step),
                    r => _tracker.FinishStep(runId, step, r.Success, r.Success ? null : r.Error),
                    userId);
                // run is null when the pipe no longer exists; then no pipe run id is attached.
                if (run is not null) _tracker.AttachPipeRun(runId, run.RunId);
                Describe(outcome, run);
                // Complete marks the run failed when Describe has set EventFailed.
                _tracker.Complete(runId, outcome);
                // The alert title says the load needs attention when the pipe did not complete,
                // and the alert text is the message Describe built.
                await scope.ServiceProvider.GetRequiredService<IFileIngestionRepository>().PostAlertAsync(userId,
                    outcome.EventFailed ? $"{sourceTable} load needs attention" : $"{sourceTable} load finished",
                    outcome.Message, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any failure in the background work marks the run failed. This includes a failed
                // alert after Complete, which turns a finished run to failed; any step still
                // running takes the error.
                _log.LogError(ex, "Mapped load {RunId}: the pipe run for {Table} failed", runId, sourceTable);
                _tracker.Fail(runId, "The pipe run failed.");
            }
        });
        // The caller gets the load's own result with EventFired true. The pipe's outcome is not on
        // it.
        return result;
    }

    public async Task<FileIngestResultDto> ReprocessAsync(int id, string origin, string userId, CancellationToken ct = default)
    {
        // Both the table named by the FileStore row and the archived file must be found; if either
        // is missing, one error is returned and nothing is loaded.
        var table = await _repo.GetFileStoreTableAsync(id, ct);
        var original = await _repo.GetDecompressionFileInfoAsync(id, ct);
        if (table is null || original is null)
            return new FileIngestResultDto { Errors = { "Original file not found in the archive folder." } };

        // The archived original is loaded again into the table that the FileStore row names, replacing its rows.
        await using var file = File.OpenRead(original.Value.filepath);
        // The file is loaded again under its base name, and a userId that is not a number is
        // passed as null. After a successful load the pipe always runs, since reprocessing offers
        // no fireEvent choice.
        var result = await _repo.IngestAsync(file, original.Value.baseName, table, file.Length, false, null,
            int.TryParse(userId, out var by) ? by : null, ct);
        return result.Success ? await RunPipeAsync(result, origin, userId, ct) : result;
    }

    public async Task<(string FullPath, string FileName)?> ResolveOriginalFileAsync(int id, CancellationToken ct = default)
    {
        var found = await _repo.GetDecompressionFileInfoAsync(id, ct);
        // Returns null when the archive has no file for the id; otherwise the file's full path and
        // the name to give it.
        return found is null ? null : (found.Value.filepath, found.Value.baseName);
    }

    /// <summary>Sets the result's event outcome and message from the pipe run.</summary>
    private static void Describe(FileIngestResultDto result, PipeRunDto? run)
    {
        // The first step that explicitly failed; a step whose Success is null does not count.
        var failed = run?.Steps.FirstOrDefault(s => s.Success == false);
        // Any status other than "completed" counts as failed, including "stopped" and a null run.
        result.EventFailed = run?.Status != "completed";
        // The text is appended to the existing message after a space. Example: a pipe Daily that
        // failed at step 2 with the error "timeout" adds " The Daily pipe failed at step 2:
        // timeout."
        result.Message += result.EventFailed
            ? $" The {run?.PipeName} pipe {run?.Status}{(failed is null ? "" : $" at step {failed.Position}: {failed.Error}")}."
            : $" The {run!.PipeName} pipe completed.";
        // Only a non-empty step error is added to Errors.
        if (failed?.Error is { Length: > 0 } error) result.Errors.Add(error);
    }
}
