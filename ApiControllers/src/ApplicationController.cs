/*
 * Serves read and edit endpoints for one application, identified by a string id in the route, and
 * delegates each to IApplicationService. Reads of attributes, distribution and dependencies need
 * only an authenticated caller. Adding or removing a dependency also needs the RequireEditor
 * policy. Those write actions check their required ids before calling the service and answer 204
 * on success.
 */
using API.Extensions;
using Application.ServiceInterfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Api.Controllers;

[ApiController]
[Route("[controller]")]
[Authorize]
public sealed class ApplicationController : ControllerBase
{
    private readonly IApplicationService _svc;
    public ApplicationController(IApplicationService svc) => _svc = svc;

    // -------- Read endpoints --------

    [HttpGet("{applicationId}/attributes")]
    public async Task<ActionResult<Application.Dtos.ApplicationAttributesDto>> GetAttributes(
        string applicationId, CancellationToken ct = default)
    {
        var dto = await _svc.GetAttributesAsync(applicationId, ct);
        return Ok(dto); 
    }

    [HttpGet("{applicationId}/distribution")]
    public async Task<ActionResult<Application.Dtos.ApplicationDistributionDto>> GetDistribution(
        string applicationId, [FromQuery] string scope = "ToBe", CancellationToken ct = default)
    {
        // scope defaults to "ToBe" when the query omits it and is passed to the service as raw
        // text.
        var dto = await _svc.GetDistributionAsync(applicationId, scope, ct);
        return Ok(dto); 
    }

    [HttpGet("{applicationId}/dependencies")]
    public async Task<ActionResult<Application.Dtos.ApplicationDependenciesDto>> GetDependencies(
        string applicationId, CancellationToken ct = default)
    {
        var dto = await _svc.GetDependenciesAsync(applicationId, ct);
        return Ok(dto);
    }

    [HttpPost("{applicationId}/dependencies")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> AddDependency(string applicationId,
        [FromBody] Application.Dtos.ApplicationDependencyAddRequest req, CancellationToken ct = default)
    {
        // A null body and a blank OtherApplicationId give the same 400. Relationship is not
        // checked here and passes straight through, together with the caller's name.
        if (req == null || string.IsNullOrWhiteSpace(req.OtherApplicationId))
        {
            return BadRequest("otherApplicationId is required.");
        }

        await _svc.AddDependencyAsync(applicationId, req.OtherApplicationId, req.Relationship, GetAuthUser(), ct);
        return NoContent();
    }

    [HttpDelete("{applicationId}/dependencies")]
    [Authorize(Policy = "RequireEditor")]
    public async Task<IActionResult> RemoveDependency(string applicationId,
        [FromQuery(Name = "parent")] string parent, [FromQuery(Name = "child")] string child, CancellationToken ct = default)
    {
        // The route's applicationId is not used here. The pair to remove comes from the parent and
        // child query values, and both must be non-blank.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(child))
        {
            return BadRequest("parent and child are both required.");
        }

        await _svc.RemoveDependencyAsync(parent, child, ct);
        return NoContent();
    }

    /// <summary>
    /// Reads the caller's name through the shared ClaimsPrincipal extension, as the other
    /// controllers do.
    /// </summary>
    private string GetAuthUser() => User.GetAuthUser();
}
