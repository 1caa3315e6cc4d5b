/*
 * Exposes the catalog sync service over HTTP for authenticated callers. It offers one read of the
 * current status snapshot and two actions. Each action awaits the service and then answers with a
 * fresh snapshot, so the response reflects the state after the action finished.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

public sealed class RunSyncRequest
{
    public bool UpdateKdvRates { get; set; } = true;
}

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class SyncController : ControllerBase
{
    private readonly CatalogSyncService _catalogSyncService;

    public SyncController(CatalogSyncService catalogSyncService)
    {
        _catalogSyncService = catalogSyncService;
    }

    [HttpGet("status")]
    public ActionResult<SyncStatusSnapshot> GetStatus()
        => Ok(_catalogSyncService.GetStatusSnapshot());

    [HttpPost("refresh-local-api-registration")]
    public async Task<ActionResult<SyncStatusSnapshot>> RefreshLocalApiRegistration(CancellationToken cancellationToken)
    {
        await _catalogSyncService.RefreshLocalApiRegistrationAsync(cancellationToken);
        return Ok(_catalogSyncService.GetStatusSnapshot());
    }

    /// <summary>
    /// Only this action adds the connection update permission on top of the class-level
    /// authorization; the status and registration endpoints need just a signed-in caller.
    /// </summary>
    [HttpPost("run")]
    [RequiresPermission("connection", PermissionAction.Update)]
    public async Task<ActionResult<SyncStatusSnapshot>> RunSync([FromBody] RunSyncRequest request, CancellationToken cancellationToken)
    {
        await _catalogSyncService.RunSyncNowAsync(cancellationToken);
        return Ok(_catalogSyncService.GetStatusSnapshot());
    }
}
