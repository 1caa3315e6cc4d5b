/*
 * Serves authenticated endpoints under api/getir that pass each request, with its cancellation
 * token, to the injected GetirFoodIntegrationService. The endpoints report integration status,
 * start a sync right away and list recently stored orders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/getir")]
    public sealed class GetirController : ControllerBase
    {
        private readonly GetirFoodIntegrationService _integrationService;

        public GetirController(GetirFoodIntegrationService integrationService)
        {
            _integrationService = integrationService;
        }

        [HttpGet("status")]
        public async Task<ActionResult<GetirFoodIntegrationStatus>> GetStatus(CancellationToken cancellationToken)
        {
            var status = await _integrationService.GetStatusAsync(cancellationToken);
            return Ok(status);
        }

        [HttpPost("sync/run")]
        public async Task<IActionResult> RunSync(CancellationToken cancellationToken)
        {
            var result = await _integrationService.RunNowAsync(cancellationToken);
            // A skipped run returns 200 even though it did not succeed. Only a run that both
            // failed and was not skipped returns 502 with the result as the body.
            if (!result.Succeeded && !result.Skipped)
            {
                return StatusCode(StatusCodes.Status502BadGateway, result);
            }

            return Ok(result);
        }

        [HttpGet("orders")]
        public async Task<ActionResult<IReadOnlyList<GetirFoodStoredOrderSummary>>> GetOrders([FromQuery] int limit = 50, CancellationToken cancellationToken = default)
        {
            // The limit, which defaults to 50, is passed on unchanged, so any range check on it is
            // up to the service.
            var orders = await _integrationService.GetRecentOrdersAsync(limit, cancellationToken);
            return Ok(orders);
        }
    }
}
