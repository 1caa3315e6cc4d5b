/*
 * Serves the TrendyolGo integration to authenticated callers, passing each request straight to the
 * integration service. It covers status, an on-demand sync run, a list of recent stored orders and
 * one stored order by package id. The controller's own logic is limited to mapping service results
 * to HTTP status codes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[ApiController]
[Authorize]
[Route("api/trendyolgo")]
public sealed class TrendyolGoController : ControllerBase
{
    private readonly TrendyolGoIntegrationService _integrationService;

    public TrendyolGoController(TrendyolGoIntegrationService integrationService)
    {
        _integrationService = integrationService;
    }

    [HttpGet("status")]
    public async Task<ActionResult<TrendyolGoIntegrationStatus>> GetStatus(CancellationToken cancellationToken)
        => Ok(await _integrationService.GetStatusAsync(cancellationToken));

    [HttpPost("sync/run")]
    public async Task<IActionResult> RunSync(CancellationToken cancellationToken)
    {
        var result = await _integrationService.RunNowAsync(cancellationToken);
        // A skipped run is not treated as an error: only a run that neither succeeded nor was
        // skipped becomes 502, and the result is still returned in the body.
        if (!result.Succeeded && !result.Skipped)
        {
            return StatusCode(StatusCodes.Status502BadGateway, result);
        }

        return Ok(result);
    }

    [HttpGet("orders")]
    public async Task<ActionResult<IReadOnlyList<TrendyolGoStoredOrderSummary>>> GetOrders(
        [FromQuery] int limit = 50,
        CancellationToken cancellationToken = default)
        => Ok(await _integrationService.GetRecentOrdersAsync(limit, cancellationToken));

    [HttpGet("orders/{packageId}")]
    public async Task<ActionResult<TrendyolGoStoredOrderDetail>> GetOrder(string packageId, CancellationToken cancellationToken)
    {
        var result = await _integrationService.GetOrderAsync(packageId, cancellationToken);
        // A null detail means no stored order matched the package id, which is reported as 404.
        return result == null ? NotFound() : Ok(result);
    }
}
