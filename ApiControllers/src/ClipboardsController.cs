/*
 * Handles a user's clipboards: a summary, overall counts, and per-clipboard ids, count, clearing,
 * item removal, merging and import. Each action passes the caller's name to IClipboardsService.
 * The summary also passes a numeric role id read from the claims. Every action answers 200 with
 * whatever the service returns.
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
public sealed class ClipboardsController : ControllerBase
{
    private readonly IClipboardsService _svc;
    public ClipboardsController(IClipboardsService svc) => _svc = svc;

    private string GetAuthUser() => User.GetAuthUser();
    /// <summary>
    /// Role id from the claims extension; only GetSummary uses it.
    /// </summary>
    private int GetRoleId() => User.GetRoleId();

    [HttpGet]
    public async Task<ActionResult<ClipboardsSummaryResponseDto>> GetSummary(
        [FromQuery] int cid = 0,
        [FromQuery] int checkedItems = 0,
        CancellationToken ct = default)
    {
        var user = GetAuthUser();
        var roleId = GetRoleId();
        // The service receives the arguments in a different order from the query: checkedItems
        // comes before cid. Both default to 0 when omitted.
        var dto = await _svc.GetSummaryAsync(user, checkedItems, cid, roleId, ct);
        return Ok(dto);
    }

    [HttpGet("counts")]
    public async Task<ActionResult<ClipboardCountsDto>> GetCounts(CancellationToken ct = default)
    {
        var user = GetAuthUser();
        var dto = await _svc.GetCountsAsync(user, ct);
        return Ok(dto);
    }

    [HttpDelete("{id:int}/items")]
    public async Task<ActionResult<int>> Clear(int id, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        // The count of deleted items returned by the service becomes the response body.
        var deleted = await _svc.ClearAsync(id, user, ct);
        return Ok(deleted);
    }

    [HttpGet("{id:int}/ids")]
    public async Task<ActionResult<string>> GetIds(int id, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        // The ids come back as a single string, not a list, and are returned unchanged.
        var ids = await _svc.GetIdsAsync(id, user, ct);
        return Ok(ids);
    }

    [HttpGet("{id:int}/count")]
    public async Task<ActionResult<int>> GetCount(int id, CancellationToken ct = default)
    {
        var count = await _svc.GetCountAsync(id, GetAuthUser(), ct);
        return Ok(count);
    }

    [HttpPost("{id:int}/remove")]
    public async Task<ActionResult<RemoveClipboardItemsResponse>> RemoveItems(int id, [FromBody] RemoveClipboardItemsRequest req, CancellationToken ct = default)
    {
        // The outcome is carried in the service's result object rather than in the status code, so
        // this action answers 200 whenever no exception escapes.
        var result = await _svc.RemoveItemsAsync(id, req, GetAuthUser(), ct);
        return Ok(result);
    }

    [HttpPost("merge")]
    public async Task<ActionResult<int>> Merge([FromBody] MergeClipboardRequest req, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        // Answers with the id the service returns for the merged clipboard.
        var resultId = await _svc.MergeAsync(req, user, ct);
        return Ok(resultId);
    }

    [HttpPost("{id:int}/import")]
    public async Task<ActionResult<ImportClipboardResponse>> Import(int id, [FromBody] ImportClipboardRequest req, CancellationToken ct = default)
    {
        var user = GetAuthUser();
        var resp = await _svc.ImportItemsAsync(id, req, user, ct);
        return Ok(resp);
    }
}
