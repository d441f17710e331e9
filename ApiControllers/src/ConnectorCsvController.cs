namespace API.Controllers;

using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using API.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;

// Microsoft 365 CSV upload + report, driven by the panel. The staged CSVs are
// built into the licence report, then the active Connector pipe is run in the
// background; progress is reported through the import run tracker.

[ApiController]
[Route("Connector")]
[Authorize(Policy = "RequireAdmin")]
public sealed class ConnectorCsvController : ControllerBase
{
	private readonly IM365CsvImportService _csv;
	private readonly IAzureUsageImportService _azure;
	private readonly IServiceScopeFactory _scopes;
	private readonly IPipeService _pipes;
	private readonly ICollectionService _events;
	private readonly IImportRunTracker _tracker;
	private readonly ILogger<ConnectorCsvController> _log;

	// One Azure usage load at a time, server-wide.
	private static int _azureRunning;

	public ConnectorCsvController(IM365CsvImportService csv, IAzureUsageImportService azure, IServiceScopeFactory scopes,
		IPipeService pipes, ICollectionService events, IImportRunTracker tracker, ILogger<ConnectorCsvController> log)
	{
		_csv = csv; _azure = azure; _scopes = scopes; _pipes = pipes;
		_events = events; _tracker = tracker; _log = log;
	}

	// The page's file cards read this on load.
	[HttpGet("csv/status")]
	public async Task<ActionResult<M365CsvStatusDto>> CsvStatus(CancellationToken ct = default)
		=> Ok(await _csv.GetStatusAsync(ct));

	// The saved domain filter and the domains of the uploaded users file.
	[HttpGet("csv/domains")]
	public async Task<ActionResult<M365CsvDomainsDto>> CsvDomains(CancellationToken ct = default)
		=> Ok(await _csv.GetDomainsAsync(ct));

	// Remove the saved domain filter.
	[HttpDelete("csv/domains/saved")]
	public async Task<IActionResult> ClearSavedDomains(CancellationToken ct = default)
	{
		var removed = await _csv.ClearSavedDomainFilterAsync(ct);
		if (removed) _log.LogInformation("M365 CSV saved domain filter removed by {User}.", User.Identity?.Name ?? "(unknown)");
		return Ok(new { removed });
	}

	// Stages one known file (endpoint = subscribedSkus|users|activeUserDetail|appUserDetail|licenseDetails).
	[HttpPost("csv/{endpoint}")]
	// Envelope ceilings of 1 GB for the request body and the multipart body.
	[RequestSizeLimit(1073741824L)]
	[RequestFormLimits(MultipartBodyLengthLimit = 1073741824L)]
	public async Task<IActionResult> CsvUpload(string endpoint, IFormFile file, CancellationToken ct = default)
	{
		// A rejected file goes back as 400 + "{error}" with its sentence intact.
		if (file is null || file.Length == 0) return BadRequest(new { error = "file form field required." });

		try
		{
			await using var stream = file.OpenReadStream();
			var result = await _csv.StageCsvAsync(endpoint, stream, file.FileName, ct);
			_log.LogInformation("M365 CSV {Endpoint} uploaded by {User}.", endpoint, User.Identity?.Name ?? "(unknown)");
			return Ok(result);
		}
		catch (InvalidOperationException ex)
		{
			// Only InvalidOperationException becomes a 400. Any other exception propagates.
			return BadRequest(new { error = ex.Message });
		}
	}

	// Builds the report from the staged files and runs the active Connector
	// pipe in the background. 202 + a runId; progress streams through the
	// import run tracker, each report section and pipe event a numbered step.
	// Optional `clientRunId`: the panel can name the run up front.
	[HttpPost("csv/process")]
	// The body is optional: an empty or absent one binds as a null request.
	public async Task<IActionResult> CsvProcess([FromQuery] string? clientRunId = null,
		[FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] M365CsvProcessRequestDto? request = null,
		CancellationToken ct = default)
	{
		var status = await _csv.GetStatusAsync(ct);
		if (!status.CanProcess) return BadRequest(new { error = "Upload all required files first." });

		// The caps bound the in-memory filter.
		if (request?.Domains is { Count: > 5000 } || request?.Domains?.Any(d => (d ?? "").Length > 255) == true)
			return BadRequest(new { error = "Choose at most 5,000 domains of up to 255 characters each." });

		// Applies the domain filter before the report is built; invalid input
		// comes back as 400.
		IReadOnlyList<M365DomainFilterOutcomeDto> outcomes;
		// The filter is recorded against the signed-in user's name, or "(unknown)".
		try { outcomes = await _csv.ApplyDomainFilterAsync(request, User.Identity?.Name ?? "(unknown)", ct); }
		catch (InvalidOperationException ex) { return BadRequest(new { error = ex.Message }); }

		// The users replay is now filtered, so say so in the final message.
		var userOutcome = outcomes.FirstOrDefault(o => o.Endpoint == "users");
		// The note is empty when no users outcome was returned. N0 formats the counts as, for
		// example, "12,345 of 40,000".
		string filterNote = userOutcome is null ? ""
			: $" Only the users of the {request!.Domains!.Count} chosen domain(s) were loaded: {userOutcome.After:N0} of {userOutcome.Before:N0}.";

		var runId = _tracker.BeginStaging(clientRunId, "Microsoft 365");

		_tracker.ReportStagingProgress(runId, "Building the licence report from the staged CSVs");

		var pipes = await _pipes.ListPipesByTypeAsync("Connector", ct);
		// Zero pipes, several pipes, or one inactive pipe all give null. The report still runs,
		// but the pipe is skipped.
		var pipe = pipes.Count == 1 && pipes[0].Active ? pipes[0] : null;
		if (pipe is null) _log.LogWarning("M365 CSV report: Connector pipe not run ({Count} candidate(s); exactly one active expected). Exposures not refreshed.", pipes.Count);
		// Resolve the pipe's event chain so each event becomes a numbered step.
		// Advisory: if the chain can't be resolved, the report still runs.
		IReadOnlyList<(char TargetType, int TargetId, int EventId, string Label)> plan = [];
		if (pipe is not null)
		{
			try
			{
				var chain = (await _pipes.GetAsync(pipe.PipeId, ct))?.Steps ?? [];
				var ordered = chain.OrderBy(s => s.Position)
					.Select(s => (TargetType: char.ToUpperInvariant((s.TargetType ?? "E").FirstOrDefault('E')), s.TargetId))
					.ToList();
				plan = await _events.GetChainEventPlanAsync(ordered, ct);
			}
			catch (Exception ex)
			{
				_log.LogWarning(ex, "M365 CSV report: could not resolve the event plan for pipe {PipeId}; progress steps unavailable.", pipe.PipeId);
			}
		}

		// Each section of the report build is a numbered progress step of its
		// own, labelled by the process itself.
		IReadOnlyList<string> sections = [];
		try { sections = await _csv.GetProcessStepLabelsAsync(ct); }
		catch (Exception ex) { _log.LogWarning(ex, "M365 CSV report: could not read the report build's section labels; showing the build as one phase."); }
		// Pipe event steps are numbered after the report sections. A step index is sections.Count
		// plus the plan index.
		var pipeStepOffset = sections.Count;
		// Announce the build and the pipe's events up front.
		if (sections.Count > 0)
			_tracker.BeginChainSteps(runId,
				[.. sections.Select((label, i) => (TargetType: 'S', TargetId: i + 1, label)),
					.. plan.Select(p => (TargetType: 'E', TargetId: p.EventId, Label: p.Label))]);

		var user = User.Identity?.Name ?? "(unknown)";
		var alertUser = User.GetAuthUserId();
		var pipeId = pipe?.PipeId;
		var pipeName = pipe?.Name;

		// Errors are logged and never thrown, so a failed alert cannot throw out of the background
		// task after the tracker has recorded the outcome.
		async Task AlertAsync(string title, string message)
		{
			try
			{
				using var alertScope = _scopes.CreateScope();
				await alertScope.ServiceProvider.GetRequiredService<IFileIngestionRepository>().PostAlertAsync(alertUser, title, message, CancellationToken.None);
			}
			catch (Exception ex) { _log.LogError(ex, "M365 CSV report run {RunId}: could not post the outcome alert.", runId); }
		}

		// The request is answered before this work runs. That is why the work uses
		// CancellationToken.None and its own scope instead of the request's token and services.
		_ = Task.Run(async () =>
		{
			// This is declared outside the try so the catch can fail the section that was open
			// when the exception hit.
			var currentSection = -1;
			try
			{
				using var scope = _scopes.CreateScope();
				var csv = scope.ServiceProvider.GetRequiredService<IM365CsvImportService>();
				var scopedPipes = scope.ServiceProvider.GetRequiredService<IPipeService>();

				// EventFired reflects whether a pipe was found when the request started.
				var result = new FileIngestResultDto { TableName = "Microsoft 365", EventFired = pipeId is not null };

				// Closes the current section and opens the given one; any
				// skipped sections are opened and closed in between.
				void AdvanceSection(int idx)
				{
					// Indexes out of range, or not past the current one, are ignored, so a
					// repeated or backward pulse never restarts a step. For example, from section
					// 0, AdvanceSection(3) finishes 0, opens and closes 1 and 2, then starts 3.
					if (idx < 0 || idx >= sections.Count || idx <= currentSection) return;
					if (currentSection >= 0) _tracker.FinishStep(runId, currentSection, true);
					for (var s = currentSection + 1; s < idx; s++)
					{
						_tracker.StartStep(runId, s);
						_tracker.FinishStep(runId, s, true);
					}
					_tracker.StartStep(runId, idx);
					currentSection = idx;
				}

				// The process's progress pulse: without section labels it is
				// shown as staging progress, otherwise it advances the sections.
				void ReportSectionProgress(string label, int step, int total)
				{
					if (sections.Count == 0)
						_tracker.ReportStagingProgress(runId, label, step, total);
					else
						AdvanceSection(step - 1);
				}

				// Section 0 shows as running before the first pulse arrives.
				if (sections.Count > 0) AdvanceSection(0);
				var processed = await csv.ProcessAsync(CancellationToken.None, ReportSectionProgress);
				if (sections.Count > 0)
				{
					// Sections the process never pulsed are closed as done, then the last one is
					// closed. Setting it to -1 keeps the catch from marking a finished section
					// failed.
					AdvanceSection(sections.Count - 1);
					_tracker.FinishStep(runId, currentSection, true);
					currentSection = -1;
				}
				_log.LogInformation("M365 CSV report generated by {User}: {Sections} section(s).", user, processed.SectionsProcessed);

				if (pipeId is null)
				{
					result.Success = true;
					// Success stays true because the files were processed. EventFailed marks that
					// the pipe did not refresh anything.
					result.EventFailed = true;
					result.Message = "Files processed, but no active Connector pipe was found — exposures and recommendations were NOT refreshed. Check Admin → Pipes for a single active pipe of type Connector." + filterNote;
					_tracker.Complete(runId, result);
					await AlertAsync("Microsoft 365 import needs attention", result.Message);
					return;
				}

				// Without section steps the pipe's events were not announced yet.
				if (sections.Count == 0)
					_tracker.BeginChainSteps(runId, plan.Select(p => (TargetType: 'E', TargetId: p.EventId, Label: p.Label)).ToList());

				// One numbered watch-log step per chain event, in chain order.
				var stepQueues = new Dictionary<int, Queue<int>>();
				for (var i = 0; i < plan.Count; i++)
				{
					if (!stepQueues.TryGetValue(plan[i].EventId, out var queue)) stepQueues[plan[i].EventId] = queue = [];
					queue.Enqueue(pipeStepOffset + i);
				}
				var currentStep = -1;

				var pipeRun = await scopedPipes.RunPipeNowAsync(pipeId.Value, "csv", CancellationToken.None,
					id =>
					{
						// An id with no queue, or with its queue used up, starts no step. The
						// finish callback then does nothing for it.
						currentStep = stepQueues.TryGetValue(id, out var queue) && queue.Count > 0 ? queue.Dequeue() : -1;
						if (currentStep >= 0) _tracker.StartStep(runId, currentStep);
					},
					r =>
					{
						if (currentStep >= 0) _tracker.FinishStep(runId, currentStep, r.Success, r.Success ? null : r.Error);
						// The reset stops a second finish for the same step.
						currentStep = -1;
					},
					null);

				// The first failed step is the clearest "what stopped it".
				var failedStep = pipeRun?.Steps.FirstOrDefault(s => s.Success == false);
				_log.LogInformation("M365 CSV report: Connector pipe {PipeId} \"{Name}\" finished: '{Status}', {Steps} step(s).", pipeId, pipeName, pipeRun?.Status, pipeRun?.Steps.Count ?? 0);

				// Pipe trouble is reported through EventFailed and the message, never through
				// Success.
				result.Success = true; // files were processed either way
				if (pipeRun?.Status == "completed")
				{
					result.Message = $"Done — files processed and the {pipeName} pipe completed.";
				}
				else if (pipeRun?.Status == "completed_with_errors")
				{
					result.EventFailed = true;
					result.Message = $"Files processed; the {pipeName} pipe completed with errors — details on Admin → Pipes.";
				}
				else
				{
					// Failed / stopped run: name the failing step and its error.
					result.EventFailed = true;
					var stopped = failedStep is not null
						? $" at step {failedStep.Position}{(string.IsNullOrWhiteSpace(failedStep.TargetLabel) ? "" : $" ({failedStep.TargetLabel})")}"
						: "";
					var detail = string.IsNullOrWhiteSpace(failedStep?.Error) ? "" : $": {failedStep!.Error}";
					// Any status other than "stopped" is printed raw. A null run prints an empty
					// status.
					result.Message = $"Files processed, but the {pipeName} pipe {(pipeRun?.Status == "stopped" ? "stopped" : pipeRun?.Status)}{stopped}{detail} — details on Admin → Pipes.";
					if (failedStep is not null && !string.IsNullOrWhiteSpace(failedStep.Error)) result.Errors.Add(failedStep.Error!);
				}
				result.Message += filterNote;
				_tracker.Complete(runId, result);
				await AlertAsync(result.EventFailed ? "Microsoft 365 import needs attention" : "Microsoft 365 import finished", result.Message);
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "M365 CSV report run {RunId} failed.", runId);
				// Only InvalidOperationException messages reach the user. Any other failure shows
				// a generic text, and the details go to the log.
				var message = ex is InvalidOperationException ? ex.Message : "Generate failed.";
				if (currentSection >= 0) _tracker.FinishStep(runId, currentSection, false, message);
				_tracker.Fail(runId, message);
				await AlertAsync("Microsoft 365 import failed", message);
			}
		});

		_log.LogInformation("M365 CSV report started by {User} as run {RunId}.", user, runId);
		return Accepted(new { runId });
	}

	// Loads an Azure usage file, then works out the savings in the background.
	// 202 + a runId for the shared import-status feed; only one Azure usage
	// load runs at a time server-wide. The run id can arrive up front
	// (?clientRunId).
	[HttpPost("azure/usage")]
	[RequestSizeLimit(1073741824L)]
	[RequestFormLimits(MultipartBodyLengthLimit = 1073741824L)]
	public async Task<IActionResult> AzureUsageUpload(IFormFile file, [FromQuery] string? clientRunId = null, CancellationToken ct = default)
	{
		if (file is null || file.Length == 0) return BadRequest(new { error = "file form field required." });
		// CompareExchange sets the flag to 1 only if it was 0 and returns the old value, so 1
		// means another load holds it. From here every exit must clear the flag. The early 400
		// clears it, the outer catch clears it, and once the background task starts, its finally
		// clears it.
		if (Interlocked.CompareExchange(ref _azureRunning, 1, 0) == 1)
			return Conflict(new { error = "An Azure usage file is already loading. Wait for it to finish, then try again." });

		var user = User.Identity?.Name ?? "(unknown)";
		string runId, alertUser, loadedText;
		AzureUsageImportResultDto loaded;
		try
		{
			runId = _tracker.BeginStaging(clientRunId, "Azure usage");
			_tracker.ReportStagingProgress(runId, "Reading the Azure usage file");
			try
			{
				await using var stream = file.OpenReadStream();
				loaded = await _azure.LoadAsync(stream, file.FileName, ct);
			}
			catch (InvalidOperationException ex)
			{
				_tracker.Fail(runId, ex.Message);
				// Returning skips the outer catch, so the flag is cleared here.
				Volatile.Write(ref _azureRunning, 0);
				return BadRequest(new { error = ex.Message });
			}
			catch (Exception ex)
			{
				_tracker.Fail(runId, "The Azure usage file could not be loaded.");
				_log.LogError(ex, "Azure usage file {File} from {User} failed to load.", file.FileName, user);
				throw;
			}
			// Passing the row count as both step and total shows the load as complete while the
			// savings run.
			_tracker.ReportStagingProgress(runId, "Working out the Azure savings", loaded.Rows, loaded.Rows);
			alertUser = User.GetAuthUserId();
			loadedText = $"{loaded.Rows:N0} cost row(s) loaded for {loaded.Months.Count} subscription month(s)";
		}
		catch
		{
			Volatile.Write(ref _azureRunning, 0);
			throw;
		}
		_log.LogInformation("Azure usage file {File} loaded by {User}: {Rows} row(s), {Months} subscription month(s).",
			file.FileName, user, loaded.Rows, loaded.Months.Count);
		_ = Task.Run(async () =>
		{
			try
			{
				using var scope = _scopes.CreateScope();
				var azureSvc = scope.ServiceProvider.GetRequiredService<IAzureUsageImportService>();
				// Each pipe run id is attached to this tracker run as it becomes known.
				var processed = await azureSvc.ProcessAsync(id => _tracker.AttachPipeRun(runId, id), CancellationToken.None);
				var result = new FileIngestResultDto
				{
					TableName = "Azure usage",
					RowsLoaded = loaded.Rows,
					Success = true,
					EventFired = true
				};
				// A null status is taken to mean no Azure pipe ran.
				if (processed.PipeStatus is null)
				{
					result.EventFired = false;
					result.EventFailed = true;
					result.Message = $"{loadedText}, but no Azure pipe ran, so the Azure findings were not refreshed. Check Admin → Pipes for one active pipe of type ConnectorAzure.";
				}
				else if (processed.PipeStatus == "completed")
				{
					result.Message = $"{loadedText}. The Azure findings are up to date.";
				}
				else
				{
					result.EventFailed = true;
					// Underscores become spaces, so "completed_with_errors" reads "completed with
					// errors".
					result.Message = $"{loadedText}, but the {processed.PipeName} pipe {processed.PipeStatus.Replace('_', ' ')}" +
						$"{(processed.FailedStep is null ? "" : $" at {processed.FailedStep}")}. Details are on Admin → Pipes.";
					if (processed.FailedStep is not null) result.Errors.Add(processed.FailedStep);
				}
				_tracker.Complete(runId, result);
				await PostAlertAsync(alertUser, result.EventFailed ? "Azure usage import needs attention" : "Azure usage import finished", result.Message, runId);
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "Azure usage run {RunId} failed after the file loaded.", runId);
				var message = loadedText + ", but working out the savings failed: " + ex.Message;
				_tracker.Fail(runId, message);
				await PostAlertAsync(alertUser, "Azure usage import failed", message, runId);
			}
			finally
			{
				// This runs whatever the savings outcome, so the next upload can start.
				Volatile.Write(ref _azureRunning, 0);
			}
		});

		return Accepted(new { runId, rows = loaded.Rows, months = loaded.Months.Count, skipped = loaded.Skipped });
	}

	/// <summary>
	/// Errors are logged and never thrown, for the same reason as the M365 alert.
	/// </summary>
	private async Task PostAlertAsync(string alertUser, string title, string message, string runId)
	{
		try
		{
			using var scope = _scopes.CreateScope();
			await scope.ServiceProvider.GetRequiredService<IFileIngestionRepository>().PostAlertAsync(alertUser, title, message, CancellationToken.None);
		}
		catch (Exception ex) { _log.LogError(ex, "Azure usage run {RunId}: could not post the outcome alert.", runId); }
	}
}
