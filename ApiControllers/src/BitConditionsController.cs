/*
 * Exposes bit conditions at the fixed route bit-conditions: listing them, reading a condition's
 * run history, setting its Active flag, dry-running or running it, and adding many objects to a
 * group in one call. Each action wraps its IBitConditionService call in a try/catch, and any
 * exception becomes a 500 with an error object. Actions that change state or run a condition
 * require the RequireAdmin policy. Run and AddToGroup pass the caller's name and map the result's
 * Success flag to 200 or 400.
 */
using API.Extensions;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("bit-conditions")]
[Authorize]
public sealed class BitConditionsController : ControllerBase
{
    private readonly IBitConditionService _svc;

    public BitConditionsController(IBitConditionService svc) => _svc = svc;

    private string GetAuthUser() => User.GetAuthUser();

    /// <summary>All bit conditions.</summary>
    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        try
        {
            var dto = await _svc.GetAllAsync(ct);
            return Ok(dto);
        }
        catch (Exception ex)
        {
            // Uses the inner exception's message when there is one, otherwise the outer message,
            // and prefixes it with the operation name. For example, an inner message "timeout"
            // yields "Failed to load bit conditions: timeout".
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Failed to load bit conditions: " + detail });
        }
    }

    /// <summary>Recorded runs of one condition, up to <paramref name="limit"/>.</summary>
    [HttpGet("{id:int}/history")]
    public async Task<IActionResult> GetHistory(int id, [FromQuery] int limit = 20, CancellationToken ct = default)
    {
        try
        {
            // limit defaults to 20 and is passed on unchecked, so any bound on it, zero or
            // negative values included, is left to the service.
            var dto = await _svc.GetHistoryAsync(id, limit, ct);
            return Ok(dto);
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Failed to load history: " + detail });
        }
    }

    /// <summary>Set a condition's <c>Active</c> flag.</summary>
    [HttpPost("{id:int}/toggle")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> Toggle(int id, [FromBody] BitConditionToggleRequestDto req, CancellationToken ct)
    {
        // The null-body check sits outside the try block, so a missing body returns 400 and never
        // reaches the 500 path.
        if (req is null) return BadRequest(new { error = "Body required." });
        try
        {
            // Sets Active to the requested value rather than flipping it. Repeating the call with
            // the same body therefore leaves the same state.
            await _svc.ToggleActiveAsync(id, req.Active, ct);
            return Ok(new { ok = true });
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Toggle failed: " + detail });
        }
    }

    /// <summary>Dry run of the condition.</summary>
    [HttpPost("{id:int}/dry-run")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> DryRun(int id, CancellationToken ct)
    {
        try
        {
            var dto = await _svc.DryRunAsync(id, ct);
            return Ok(dto);
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Dry-run failed: " + detail });
        }
    }

    /// <summary>Run the condition now on behalf of the signed-in user.</summary>
    [HttpPost("{id:int}/run")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> Run(int id, CancellationToken ct)
    {
        try
        {
            var user = GetAuthUser();
            var dto = await _svc.RunNowAsync(id, user, ct);
            // A result whose Success is false is still returned in full, with 400, so the client
            // gets the same DTO shape either way. Only exceptions produce the separate { error }
            // shape with 500.
            return dto.Success ? Ok(dto) : BadRequest(dto);
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Run failed: " + detail });
        }
    }

    /// <summary>Add many objects to a group in one call.</summary>
    [HttpPost("add-to-group")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> AddToGroup([FromBody] BitConditionAddToGroupRequestDto req, CancellationToken ct)
    {
        if (req is null) return BadRequest(new { error = "Body required." });
        try
        {
            var user = GetAuthUser();
            var dto = await _svc.AddToGroupAsync(req, user, ct);
            return dto.Success ? Ok(dto) : BadRequest(dto);
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            return StatusCode(500, new { error = "Add-to-group failed: " + detail });
        }
    }
}
