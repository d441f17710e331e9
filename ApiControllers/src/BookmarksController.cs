/*
 * Manages the signed-in user's bookmarks: listing up to top entries, creating, deleting, fetching
 * launch data for one, and creating a marker. Every action reads the caller's name from the claims
 * extension and passes it to IBookmarksService alongside the id or request.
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
public sealed class BookmarksController : ControllerBase
{
    private readonly IBookmarksService _svc;
    public BookmarksController(IBookmarksService svc) => _svc = svc;

    private string GetAuthUser() => User.GetAuthUser();

    [HttpGet]
    public async Task<ActionResult<BookmarksResponseDto>> Get([FromQuery] int top = 30, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        // top defaults to 30 when the query omits it and is not range-checked here.
        var dto = await _svc.GetAllAsync(user, top, ct);
        return Ok(dto);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        await _svc.DeleteAsync(user, id, ct);
        return NoContent();
    }

    [HttpPost]
    public async Task<ActionResult<int>> Create([FromBody] CreateBookmarkRequest req, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        var id = await _svc.CreateAsync(user, req, ct);
        return Ok(id);
    }

    [HttpGet("{id:int}/launch")]
    public async Task<IActionResult> Launch(int id)
    {
        var user = GetAuthUser();

        // Launch is the only action that refuses a blank name or the literal "UNKNOWN", answering
        // 401 before the service is called. The other actions pass such names through.
        if (string.IsNullOrWhiteSpace(user) || user == "UNKNOWN")
        {
            return Unauthorized("Windows user not available.");
        }

        // No CancellationToken is taken or passed here. A null result yields 404.
        var dto = await _svc.GetLaunchAsync(id, user);

        if (dto == null)
        {
            return NotFound();
        }

        return Ok(dto);
    }

    [HttpPost("marker")]
    public async Task<ActionResult<CreateMarkerResponse>> CreateMarker([FromBody] CreateMarkerRequest req, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        var resp = await _svc.CreateMarkerAsync(user, req, ct);
        return Ok(resp);
    }
}
