/*
 * Exposes HTTP endpoints for app groups under the controller-name route. Each action forwards
 * route, query and body values to the injected IAppGroupService and turns its result into a status
 * code. Every action needs an authenticated caller. Actions that change data, along with the
 * from-application reads and previews, also need the RequireAdmin policy. The auto-map endpoints
 * read a group's mapping state, add, preview or delete criteria, set the current application and
 * commit the mapping. The from-application endpoints load starting data for an application,
 * preview a group built from it and create that group.
 */
using API.Extensions;
using Application.Dtos;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("[controller]")]
[Authorize]
public sealed class AppGroupController : ControllerBase
{
    private readonly IAppGroupService _svc;
    public AppGroupController(IAppGroupService svc) => _svc = svc;

    // ---------------------- Licences ----------------------

    [HttpGet("{appGroupId:int}/licences")]
    public async Task<ActionResult<AppGroupLicencesDto>> GetLicences(int appGroupId, CancellationToken ct = default)
    {
        var dto = await _svc.GetLicencesAsync(appGroupId, ct);
        return Ok(dto);
    }

    [HttpDelete("{appGroupId:int}/licences/{licenceId:int}")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> DeleteLicence(int appGroupId, int licenceId, CancellationToken ct = default)
    {
        // Only licenceId reaches the service. appGroupId limits the route to an integer but is not
        // passed on.
        await _svc.DeleteLicenceAsync(licenceId, ct);
        return NoContent();
    }

    // ---------------------- Auto-map ----------------------

    [HttpGet("{appGroupId:int}/auto-map")]
    public async Task<ActionResult<AppGroupAutoMapDto>> GetAutoMap(int appGroupId, CancellationToken ct = default)
    {
        var dto = await _svc.GetAutoMapAsync(appGroupId, ct);
        return Ok(dto);
    }

    [HttpPost("{appGroupId:int}/auto-map/criteria")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> AddCriteria(int appGroupId, [FromBody] AppGroupCriteriaAddRequest req, CancellationToken ct = default)
    {
        // A null body is rejected before the service is called. These auto-map actions return the
        // message as a plain string, while the from-application actions wrap it in an error
        // object.
        if (req is null) return BadRequest("body required.");
        var error = await _svc.AddCriteriaAsync(appGroupId, req, ct);
        // AddCriteriaAsync reports a rejected request as a non-null message rather than by
        // throwing. That message goes back as { error } with 400, and null means success with 204.
        if (error is not null) return BadRequest(new { error });
        return NoContent();
    }

    [HttpPost("{appGroupId:int}/auto-map/criteria/preview")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<AppGroupCriteriaPreviewDto>> PreviewCriteria(int appGroupId, [FromBody] AppGroupCriteriaAddRequest req, CancellationToken ct = default)
    {
        if (req is null) return BadRequest("body required.");
        var dto = await _svc.PreviewCriteriaAsync(appGroupId, req, ct);
        return Ok(dto);
    }

    [HttpDelete("{appGroupId:int}/auto-map/criteria/{criteriaId:int}")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> DeleteCriteria(int appGroupId, int criteriaId, CancellationToken ct = default)
    {
        await _svc.DeleteCriteriaAsync(criteriaId, ct);
        return NoContent();
    }

    [HttpPost("{appGroupId:int}/auto-map/current-app")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<IActionResult> SetCurrentApplication(int appGroupId, [FromBody] AppGroupCurrentAppRequest req, CancellationToken ct = default)
    {
        if (req is null) return BadRequest("body required.");
        // A missing ApplicationId is sent as an empty string, so the service never receives null
        // here. Fixed passes through unchanged.
        await _svc.SetCurrentApplicationAsync(appGroupId, req.ApplicationId ?? string.Empty, req.Fixed, ct);
        return NoContent();
    }

    [HttpPost("{appGroupId:int}/auto-map/commit")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<AppGroupCommitResultDto>> CommitMapping(int appGroupId, [FromBody] AppGroupCommitRequest req, CancellationToken ct = default)
    {
        if (req is null) return BadRequest("body required.");
        var dto = await _svc.CommitMappingAsync(appGroupId, req, ct);
        return Ok(dto);
    }

    [HttpGet("{appGroupId:int}/auto-map/matching-apps")]
    public async Task<ActionResult<AppGroupMatchingAppsDto>> GetMatchingApps(int appGroupId,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 50, [FromQuery] string sort = "",
        CancellationToken ct = default)
    {
        // page, pageSize and sort pass through without checks. With no query string the service
        // gets page 1, 50 per page and an empty sort.
        var dto = await _svc.GetMatchingAppsAsync(appGroupId, page, pageSize, sort, ct);
        return Ok(dto);
    }

    // ---------------------- From application ----------------------

    [HttpGet("from-application")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<AppGroupFromApplicationStartDto>> GetFromApplication(
        [FromQuery] string applicationId, CancellationToken ct = default)
    {
        // An absent applicationId query value becomes an empty string. A null result from the
        // service is answered with 404 and an error message.
        var dto = await _svc.GetFromApplicationStartAsync(applicationId ?? string.Empty, ct);
        return dto is null ? NotFound(new { error = "That application is not in the catalogue." }) : Ok(dto);
    }

    [HttpPost("from-application/preview")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<AppGroupFromApplicationPreviewDto>> PreviewFromApplication(
        [FromBody] AppGroupFromApplicationRequest req, CancellationToken ct = default)
    {
        if (req is null) return BadRequest(new { error = "body required." });
        var dto = await _svc.PreviewFromApplicationAsync(req, ct);
        return Ok(dto);
    }

    [HttpPost("from-application")]
    [Authorize(Policy = "RequireAdmin")]
    public async Task<ActionResult<AppGroupFromApplicationResultDto>> CreateFromApplication(
        [FromBody] AppGroupFromApplicationRequest req, CancellationToken ct = default)
    {
        if (req is null) return BadRequest(new { error = "body required." });
        var dto = await _svc.CreateFromApplicationAsync(req, User.GetAuthUser(), ct);
        // Success is signalled by an empty Error string, not by null. Any non-empty Error becomes
        // a 400 carrying that text; otherwise the whole result goes back with 200.
        return dto.Error.Length == 0 ? Ok(dto) : BadRequest(new { error = dto.Error });
    }
}
