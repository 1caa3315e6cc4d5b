/*
 * Reports desktop update status to any caller, signed in or not. It passes the optional client
 * version and platform headers unchanged to the auto-update service and returns its status as 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[ApiController]
[AllowAnonymous]
[Route("api/update")]
public class UpdateController : ControllerBase
{
    private readonly AutoUpdateService _autoUpdateService;

    public UpdateController(AutoUpdateService autoUpdateService)
    {
        _autoUpdateService = autoUpdateService;
    }

    [HttpGet("status")]
    public async Task<ActionResult<DesktopUpdateStatus>> GetStatus(
        [FromHeader(Name = "X-Adisyon-Client-Version")] string? clientVersion,
        [FromHeader(Name = "X-Adisyon-Client-Platform")] string? clientPlatform,
        CancellationToken cancellationToken)
    {
        // Either header may be absent, in which case null is passed.
        var status = await _autoUpdateService.GetStatusAsync(clientVersion, clientPlatform, cancellationToken);
        return Ok(status);
    }
}
