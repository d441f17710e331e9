using Application.Access;
using Application.Dtos;
using Application.ServiceInterfaces;
using System.Text.Json;
using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers;

/// <summary>
/// The class-level RequireEditor policy applies to every action. Admin-only actions add
/// RequireAdmin on top, so a caller must satisfy both.
/// </summary>
[ApiController]
[Route("files")]
[Authorize(Policy = "RequireEditor")]
public sealed class FilesController : ControllerBase
{
    private readonly IFileService _svc;
    private readonly IImportRunTracker _tracker;
    /// <summary>Resolves a pipe run's steps for the import-run progress panel.</summary>
    private readonly IPipeService _pipes;
    private readonly IAuthorizationService _auth;
    private readonly ILogger<FilesController> _logger;

    /// <summary>
    /// Shared by check-values and ingest-mapped so both report the same expected shape.
    /// </summary>
    private const string RowFilterShape = "rowFilter must be JSON of the form {rules: [{header, mode, values}]}.";

    public FilesController(IFileService svc, IImportRunTracker tracker, IPipeService pipes,
        IAuthorizationService auth, ILogger<FilesController> logger)
    {
        _svc = svc;
        _tracker = tracker;
        _pipes = pipes;
        _auth = auth;
        _logger = logger;
    }

    /// <summary>
    /// Prefers GetAuthUserId. When that is null or empty, GetAuthUser's value is used instead.
    /// </summary>
    private string AuthUserId() =>
        !string.IsNullOrEmpty(User.GetAuthUserId()) ? User.GetAuthUserId() : User.GetAuthUser();

    /// <summary>Whether the caller also holds RequireAdmin.</summary>
    private async Task<bool> IsAdminAsync() =>
        (await _auth.AuthorizeAsync(User, "RequireAdmin")).Succeeded;

    /// <summary>
    /// The Files-override class-URL gate. Editors (reaching any class endpoint already
    /// proves the "Editor" role) may load only the narrow
    /// <see cref="ImportAccess.EditorUploadTables"/> set; a target outside it needs the
    /// administrator role instead (§1.2 override register). The matching SPA gate caps the
    /// target dropdown at that same set so a refusal is an anomaly, not the UX path.
    /// </summary>
    private async Task<bool> MayUseTargetAsync(string sourceTable) =>
        ImportAccess.EditorMayUse(sourceTable) || await IsAdminAsync();

    /// <summary>403 for a target the caller may not load, naming the admin requirement.</summary>
    private ObjectResult TargetRefused(string sourceTable) => StatusCode(403,
        new { error = $"Loading into '{sourceTable}' needs an administrator account." });

    [HttpGet]
    [Authorize(Policy = "RequireAdmin")]       // browse history = admin only (policy §1.2)
    public async Task<ActionResult<IReadOnlyList<FileStoreItemDto>>> List([FromQuery] int take = 200, CancellationToken ct = default)
        => Ok(await _svc.ListFilesAsync(take, ct));

    [HttpGet("errors")]
    [Authorize(Policy = "RequireAdmin")]        // per-row upload errors = admin only
    public async Task<ActionResult<IReadOnlyList<UploadErrorDto>>> Errors([FromQuery] int take = 100, CancellationToken ct = default)
        => Ok(await _svc.GetErrorsAsync(take, ct));

    /// <summary>
    /// Both limits are raised because the multipart form reader enforces its own cap separately
    /// from the request body cap.
    /// </summary>
    [HttpPost("ingest")]
    [Authorize(Policy = "RequireAdmin")]        // bypasses mapping; writes straight to a class
    [RequestSizeLimit(1_073_741_824)]           // 1 GB
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> Ingest(IFormFile file, [FromQuery] bool fireEvent = true, CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        try
        {
            await using var stream = file.OpenReadStream();
            // "files-page" is the origin tag passed on every service call from this controller.
            var result = await _svc.IngestAsync(file.FileName, stream, file.Length, fireEvent, "files-page", AuthUserId(), ct);
            if (!result.Success)
                _logger.LogWarning("File ingest REJECTED for {FileName} → {Table}: {Errors}",
                    file.FileName, result.TableName, string.Join(" | ", result.Errors));
            // A failed result goes back as a 400 with the whole result, so the per-row errors
            // reach the client.
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File ingest failed for {FileName}", file?.FileName);
            return StatusCode(500, new { error = "Ingest failed.", traceId = HttpContext.TraceIdentifier });
        }
    }

    /// <summary>Upload-mode load targets. For editors the response is capped
    /// at the intentionally-limited set so the dropdown can't offer a target the load
    /// would then refuse (§1.2 override register).</summary>
    [HttpGet("targets")]
    public async Task<ActionResult<IReadOnlyList<UploadTargetOptionDto>>> Targets(CancellationToken ct = default)
    {
        var targets = await _svc.GetUploadTargetsAsync(ct);
        // Editors get the list filtered by the same EditorMayUse test that MayUseTargetAsync
        // applies first, so every offered target passes the load gate.
        return Ok(await IsAdminAsync() ? targets : targets.Where(t => ImportAccess.EditorMayUse(t.SourceTable)).ToList());
    }

    /// <summary>
    /// Reads a workbook's header row + allowed mapping columns for the chosen target
    /// without writing anything. Used by the SPA's mapping step before committing the
    /// upload.
    /// </summary>
    [HttpPost("parse")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> Parse(IFormFile file, [FromForm] string sourceTable, CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        if (string.IsNullOrWhiteSpace(sourceTable))
            return BadRequest(new { error = "sourceTable form field required." });
        // The gate runs before the file stream is opened, so a refused target never reads the
        // upload.
        if (!await MayUseTargetAsync(sourceTable))
            return TargetRefused(sourceTable);
        try
        {
            await using var stream = file.OpenReadStream();
            var result = await _svc.ParseForMappingAsync(sourceTable, stream, file.FileName, file.Length, ct);
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File parse failed for {FileName} target={Target}", file?.FileName, sourceTable);
            return StatusCode(500, new { error = "Parse failed.", traceId = HttpContext.TraceIdentifier });
        }
    }

    /// <summary>
    /// Pre-commit value check (DataUpload page 04). Reads the whole file and reports any
    /// value under a mapping that won't fit its saved column type — read-only, nothing is
    /// written. An empty <c>issues</c> list means the real upload should succeed. Takes the
    /// same multipart file + sourceTable + mappings JSON as /ingest-mapped, so the SPA can
    /// run it before committing.
    /// </summary>
    [HttpPost("check-values")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> CheckValues(IFormFile file,
        [FromForm] string sourceTable,
        [FromForm] string mappings,
        [FromForm] string? rowFilter = null,
        CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        if (string.IsNullOrWhiteSpace(sourceTable))
            return BadRequest(new { error = "sourceTable form field required." });
        if (!await MayUseTargetAsync(sourceTable))
            return TargetRefused(sourceTable);

        // Check-values needs at least one mapping, the same as ingest-mapped.
        var mapEntries = ParseMappings(mappings);
        if (mapEntries is null || mapEntries.Count == 0)
            return BadRequest(new { error = "mappings must be a JSON array of {header, column}." });

        // An absent or blank rowFilter means no filter. A present one that yields null is
        // rejected, and that includes the JSON literal null.
        var filter = ParseFormJson<ImportRowFilterDto>(rowFilter);
        if (!string.IsNullOrWhiteSpace(rowFilter) && filter is null)
            return BadRequest(new { error = RowFilterShape });

        try
        {
            await using var stream = file.OpenReadStream();
            var result = await _svc.CheckValuesForMappingAsync(sourceTable, stream, file.FileName, file.Length, mapEntries, ct, filter);
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Value check failed for {FileName} target={Target}", file?.FileName, sourceTable);
            return StatusCode(500, new { error = "Value check failed.", traceId = HttpContext.TraceIdentifier });
        }
    }

    /// <summary>Deserializes an optional multipart form text field as JSON; null when absent/invalid.</summary>
    private static T? ParseFormJson<T>(string? raw) where T : class
    {
        // A whitespace-only field is treated as absent.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Only JsonException is mapped to null. Any other exception propagates to the caller.
        try { return JsonSerializer.Deserialize<T>(raw, FormJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>Deserializes the multipart form's <c>mappings</c> field as a JSON
    /// array of <c>{header, column}</c>. Returns null on bad input so the caller
    /// can return a clean 400 with a useful message instead of a 500.</summary>
    private static List<DataUploadMappingEntryDto>? ParseMappings(string? raw) =>
        ParseFormJson<List<DataUploadMappingEntryDto>>(raw);

    /// <summary>
    /// Distinct current values of the saved source filter's rule fields (DataUpload page 06's
    /// ops-side pick dropdown). Reads the whole file; gated like the other target loads.
    /// </summary>
    [HttpPost("filter-values")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> FilterValues(IFormFile file,
        [FromForm] string sourceTable,
        CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        if (string.IsNullOrWhiteSpace(sourceTable))
            return BadRequest(new { error = "sourceTable form field required." });
        if (!await MayUseTargetAsync(sourceTable))
            return TargetRefused(sourceTable);

        try
        {
            await using var stream = file.OpenReadStream();
            var result = await _svc.FilterValuesAsync(sourceTable, stream, file.FileName, file.Length, ct);
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Filter values failed for {FileName} target={Target}", file?.FileName, sourceTable);
            return StatusCode(500, new { error = "The file's values could not be read.", traceId = HttpContext.TraceIdentifier });
        }
    }

    /// <summary>Clears the class's saved source filter (DataUpload page 06).</summary>
    [HttpDelete("saved-filter")]
    public async Task<IActionResult> ClearSavedFilter([FromQuery] string sourceTable, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sourceTable))
            return BadRequest(new { error = "sourceTable required." });
        if (!await MayUseTargetAsync(sourceTable))
            return TargetRefused(sourceTable);

        var cleared = await _svc.ClearSavedFilterAsync(sourceTable, ct);
        // This logs only when something was removed. The response is 200 either way, with cleared
        // telling the two cases apart.
        if (cleared)
            _logger.LogInformation("Saved import filter for {Target} removed by {User}", sourceTable, AuthUserId());
        return Ok(new { cleared });
    }

    /// <summary>
    /// Maps a chosen subset of the workbook's columns onto a target class's
    /// allowed mapping columns, then ingests using the :InternalColumnName binding
    /// (DataUpload page 03).
    /// </summary>
    [HttpPost("ingest-mapped")]
    [RequestSizeLimit(1_073_741_824)]
    [RequestFormLimits(MultipartBodyLengthLimit = 1_073_741_824)]
    public async Task<IActionResult> IngestMapped(IFormFile file,
        [FromForm] string sourceTable,
        [FromForm] string mappings,
        [FromForm] string? clientRunId = null,
        // The client's row count for this file (DataUpload page 03), passed on to the
        // service; null when the caller doesn't supply one.
        [FromForm] int? knownTotalRows = null,
        [FromQuery] bool fireEvent = true,
        [FromForm] string? productKey = null,
        [FromForm] string? valueResolutions = null,
        [FromForm] string? rowFilter = null,
        [FromForm] bool saveFilter = false,
        CancellationToken ct = default)
    {
        if (file is null || file.Length == 0)
            return BadRequest(new { error = "file form field required." });
        if (string.IsNullOrWhiteSpace(sourceTable))
            return BadRequest(new { error = "sourceTable form field required." });
        if (!await MayUseTargetAsync(sourceTable))
            return TargetRefused(sourceTable);
        // Non-blank mappings that fail to parse get the shape message. Blank mappings reach the
        // next check and get "required".
        if (!string.IsNullOrWhiteSpace(mappings) && ParseMappings(mappings) is null)
            return BadRequest(new { error = "mappings must be a JSON array of {header, column}." });

        // An empty JSON array parses but still counts as missing.
        var mapEntries = ParseMappings(mappings);
        if (mapEntries is null || mapEntries.Count == 0)
            return BadRequest(new { error = "mappings form field required." });

        var resolutions = ParseFormJson<List<DataUploadValueResolutionDto>>(valueResolutions);
        if (!string.IsNullOrWhiteSpace(valueResolutions) && resolutions is null)
            return BadRequest(new { error = "valueResolutions must be a JSON array of {column, value, action, target}." });

        var filter = ParseFormJson<ImportRowFilterDto>(rowFilter);
        if (!string.IsNullOrWhiteSpace(rowFilter) && filter is null)
            return BadRequest(new { error = RowFilterShape });

        // The caller's id is recorded even when saveFilter is false.
        var options = new MappedIngestOptionsDto
        {
            ValueResolutions = resolutions, RowFilter = filter, SaveFilter = saveFilter,
            FilterSavedBy = AuthUserId(),
        };

        // Sanitise the client-supplied run id before passing it on.
        // Anything outside the [0-9A-Za-z_-]{1,64} envelope is dropped (treated as
        // absent) rather than 4xx-ing the whole upload.
        if (!string.IsNullOrEmpty(clientRunId))
        {
            // The run id must be 1 to 64 ASCII letters, digits, '-' or '_'. For example, "run 7"
            // (a space) or a 65-character id is passed on as null and the upload still proceeds.
            if (clientRunId.Length > 64 || !clientRunId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'))
                clientRunId = null;
        }

        try
        {
            await using var stream = file.OpenReadStream();
            var result = await _svc.IngestMappedAsync(
                file.FileName, stream, file.Length, sourceTable, mapEntries,
                fireEvent, "files-page", AuthUserId(), clientRunId, knownTotalRows, ct,
                productKey, options);
            // This logs only when the filter was asked to be saved and the ingest succeeded. The
            // count is 0 when no rowFilter was sent.
            if (result.Success && saveFilter)
                _logger.LogInformation("Import filter for {Target} saved by {User}: {Rules} rule(s)",
                    sourceTable, AuthUserId(), filter?.Rules.Count ?? 0);
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Mapped ingest failed for {FileName} target={Target}", file?.FileName, sourceTable);
            return StatusCode(500, new { error = "Ingest failed.", traceId = HttpContext.TraceIdentifier });
        }
    }

    /// <summary>
    /// Poll endpoint for the SPA's "Pipes running now" progress panel. Resolves the
    /// run's <b>pipe runs'</b> steps (the live truth).
    /// Resolves both kinds of id: the ingest tracker's own id, or a pipe run's
    /// <see cref="PipeRunDto.RunId"/> — the latter is mapped onto an <see cref="ImportRunDto"/>.
    /// Returns 404 when the id matches neither.
    /// </summary>
    [HttpGet("import-runs/{runId}")]
    public async Task<ActionResult<ImportRunDto>> GetImportRun(string runId, CancellationToken ct = default)
    {
        // Admin status is resolved once and used for both kinds of id.
        var isAdmin = await IsAdminAsync();

        // An editor sees only runs on the narrow Files-override surface (§1.2).
        var run = _tracker.Get(runId);
        if (run is not null)
        {
            // This answers 404, the same as an unknown id, so an editor can't tell a run on a
            // non-editor table from one that doesn't exist.
            if (!isAdmin && !ImportAccess.EditorMayUse(run.Table))
                return NotFound();
            await OverlayPipeRunStepsAsync(run, ct);
            return Ok(run);
        }
        // The tracker is searched first. Only an id that parses as a Guid falls through to pipe
        // runs, so a tracker hit shadows a pipe run with the same id.
        if (Guid.TryParse(runId, out var prid))
        {
            var pr = await _pipes.GetRunAsync(prid, ct);
            if (pr is not null)
            {
                if (!isAdmin)
                {
                    // An editor is gated by the pipe's source table. If the pipe lookup returns
                    // null, that null is what reaches the gate.
                    var pipe = await _pipes.GetAsync(pr.PipeId, ct);
                    if (!ImportAccess.EditorMayUse(pipe?.SourceTable)) return NotFound();
                }
                // Pipe-run ids get no step overlay, and Table carries the pipe name rather than a
                // source table.
                return Ok(FromPipeRun(pr));
            }
        }
        return NotFound();
    }

    /// <summary>
    /// Replaces the run's step rows with the merged step list of every pipe run the
    /// tracker recorded in this run (the cascade may span multiple pipes). Steps
    /// accumulate in spine/cascade order; <c>StagingLabel</c> is cleared — the pipe runs'
    /// own terminal step log owns the staging line now.
    /// </summary>
    private async Task OverlayPipeRunStepsAsync(ImportRunDto run, CancellationToken ct)
    {
        // With no pipe runs recorded, the tracker's own steps and staging progress stay as they
        // are.
        if (run.PipeRunIds.Count == 0) return;

        var steps = new List<ImportRunStepDto>();
        string? activePipe = null;
        var haveRunning = false;
        foreach (var prid in run.PipeRunIds)
        {
            var pr = await _pipes.GetRunAsync(prid, ct);
            // A pipe run that no longer resolves is skipped, and its steps are left out of the
            // merged list.
            if (pr is null) continue;
            steps.AddRange(FromPipeRun(pr).Steps);
            if (pr.Status is "running" or "paused")
            {
                // The first running or paused pipe in list order wins and later ones can't replace
                // it. Until one is seen, each finished pipe overwrites the name. Example: [A
                // completed, B running, C completed] gives B, and [A completed, B failed] gives B.
                if (!haveRunning) { activePipe = pr.PipeName; haveRunning = true; }
            }
            else if (!haveRunning)
            {
                // Fall back to the last pipe the cascade touched while none is live.
                activePipe = pr.PipeName;
            }
        }
        // When none of the recorded pipe runs resolves, the run is returned untouched, with its
        // own steps and staging fields.
        if (steps.Count == 0) return;

        run.ActivePipeName = activePipe;
        run.Steps = steps;
        // The staging fields are cleared only once pipe steps have replaced the tracker's steps,
        // so the panel never shows both.
        run.StagingLabel = null;
        run.StagingRowsDone = null;
        run.StagingRowsTotal = null;
    }

    /// <summary>Tags an unknown-kind UTC timestamp as UTC. <see cref="ImportRunDto"/>'s
    /// timestamps serialize as ISO-8601 with a <c>Z</c>, so a pipe-run timestamp whose
    /// kind deserialized as <see cref="DateTimeKind.Unspecified"/> would break the SPA's
    /// local clock-start anchor.</summary>
    private static DateTime AsUtc(DateTime t) => DateTime.SpecifyKind(t, DateTimeKind.Utc);

    /// <summary>
    /// SpecifyKind relabels without converting, so the clock value is kept as is. Null stays null.
    /// </summary>
    private static DateTime? AsUtc(DateTime? t) => t is null ? null : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc);

    /// <summary>Maps a resolved pipe run onto the ingest tracker's
    /// <see cref="ImportRunDto"/> vocabulary, so the panel renders it unchanged.</summary>
    private static ImportRunDto FromPipeRun(PipeRunDto pr) => new()
    {
        // Paused pipes count as still running on the panel.
        Status = pr.Status switch
        {
            "running" or "paused" => "running",
            "completed" => "succeeded",
            _ => "failed",
        },
        Table = pr.PipeName,
        StartedUtc = AsUtc(pr.StartedUtc),
        EndedUtc = AsUtc(pr.FinishedUtc),
        Steps = pr.Steps.Select(s => new ImportRunStepDto
        {
            Target = $"{s.TargetType}{s.TargetId}",
            Label = string.IsNullOrWhiteSpace(s.TargetLabel) ? $"{s.TargetType}{s.TargetId}" : s.TargetLabel!,
            Status = s.Phase switch
            {
                "done" => "succeeded",
                "running" => "running",
                "failed" or "rolledback" => "failed",
                _ => "pending",
            },
            StartedUtc = AsUtc(s.StartedUtc),
            EndedUtc = AsUtc(s.EndedUtc),
            Error = string.IsNullOrWhiteSpace(s.Error) ? null : s.Error,
        }).ToList(),
    };

    [HttpPost("{id:int}/reprocess")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<FileIngestResultDto>> Reprocess(int id, CancellationToken ct = default)
    {
        try
        {
            var result = await _svc.ReprocessAsync(id, "files-page", AuthUserId(), ct);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Re-process failed for FileStore {Id}", id);
            return StatusCode(500, new { error = "Re-process failed.", traceId = HttpContext.TraceIdentifier });
        }
    }

    [HttpGet("{id:int}/download")]
    [Authorize(Policy = "RequireAdmin")]                       // re-download = admin only (policy §1.2)
    public async Task<IActionResult> Download(int id, CancellationToken ct = default)
    {
        var found = await _svc.ResolveOriginalFileAsync(id, ct);
        // A null lookup result becomes 404.
        if (found is null) return NotFound(new { error = "Original file not found in the archive folder." });
        var bytes = await System.IO.File.ReadAllBytesAsync(found.Value.FullPath, ct);
        // The file is served as generic binary under its stored file name.
        return File(bytes, "application/octet-stream", found.Value.FileName);
    }

    [HttpDelete("{id:int}")]
    [Authorize(Policy = "RequireAdmin")]                       // delete (+ optional table drop) = admin only
    public async Task<IActionResult> Delete(int id, [FromQuery] bool dropTable = false, CancellationToken ct = default)
        => await _svc.DeleteFileAsync(id, dropTable, ct) ? Ok() : NotFound();

    /// <summary>
    /// Case-insensitive matching lets camelCase form JSON such as {header, column} bind to the
    /// DTOs' properties.
    /// </summary>
    private static readonly JsonSerializerOptions FormJson = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
