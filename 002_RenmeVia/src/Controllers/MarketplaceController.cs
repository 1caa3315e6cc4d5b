/*
 * Exposes an authenticated HTTP API under api/marketplace that hands each request to
 * MarketplaceAggregatorService and turns its result into a status code. The read endpoints for
 * status, the order list and a single order return 200, and a missing order becomes 404 with a
 * message. The state-changing POST actions return 200 when the result's Succeeded flag is set and
 * 400 otherwise. Both responses carry the same result body. Orders are addressed by a platform
 * name plus an order reference taken from the route, and every service call receives the request's
 * cancellation token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// Because Authorize sits on the class, it applies to every action, so unauthenticated callers are
/// rejected before any service call.
/// </summary>
[ApiController]
[Authorize]
[Route("api/marketplace")]
public sealed class MarketplaceController : ControllerBase
{
    private readonly MarketplaceAggregatorService _aggregator;

    public MarketplaceController(MarketplaceAggregatorService aggregator)
    {
        _aggregator = aggregator;
    }

    [HttpGet("status")]
    public async Task<ActionResult<MarketplaceStatusResponse>> GetStatus(CancellationToken cancellationToken)
    {
        var result = await _aggregator.GetStatusAsync(cancellationToken);
        return Ok(result);
    }

    /// <summary>
    /// When the query string omits limit it defaults to 60, and the value is passed to the service
    /// unchanged.
    /// </summary>
    [HttpGet("orders")]
    public async Task<ActionResult<IReadOnlyList<MarketplaceOrderSummary>>> GetOrders([FromQuery] int limit = 60, CancellationToken cancellationToken = default)
    {
        var result = await _aggregator.GetOrdersAsync(limit, cancellationToken);
        return Ok(result);
    }

    [HttpGet("orders/{platform}/{orderRef}")]
    public async Task<ActionResult<MarketplaceOrderDetail>> GetOrder(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.GetOrderDetailAsync(platform, orderRef, cancellationToken);
        // A null result means the service found no order for this platform and reference pair.
        return result == null ? NotFound(new { message = "Siparis bulunamadi." }) : Ok(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/approve")]
    public async Task<ActionResult<MarketplaceActionResult>> Approve(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.ApproveAsync(platform, orderRef, cancellationToken);
        // The failed result is still returned as the 400 body, so the client sees the same fields
        // as on success.
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/prepared")]
    public async Task<ActionResult<MarketplaceActionResult>> Prepared(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.PreparedAsync(platform, orderRef, cancellationToken);
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/handover")]
    public async Task<ActionResult<MarketplaceActionResult>> Handover(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.HandoverAsync(platform, orderRef, cancellationToken);
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/deliver")]
    public async Task<ActionResult<MarketplaceActionResult>> Deliver(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.DeliverAsync(platform, orderRef, cancellationToken);
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/reject")]
    public async Task<ActionResult<MarketplaceActionResult>> Reject(string platform, string orderRef, CancellationToken cancellationToken)
    {
        var result = await _aggregator.RejectAsync(platform, orderRef, cancellationToken);
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    [HttpPost("orders/{platform}/{orderRef}/partial-approve")]
    public async Task<ActionResult<MarketplaceActionResult>> PartialApprove(string platform, string orderRef, [FromBody] PartialApproveRequest body, CancellationToken cancellationToken)
    {
        // A missing body or a null list becomes an empty list, so the service never receives null
        // for the item ids.
        var result = await _aggregator.PartialApproveAsync(platform, orderRef, body?.UnavailableItemIds ?? new List<string>(), cancellationToken);
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }

    /// <summary>
    /// This is the JSON body shape for partial-approve, and the only field it reads is
    /// UnavailableItemIds.
    /// </summary>
    public sealed class PartialApproveRequest
    {
        public List<string>? UnavailableItemIds { get; set; }
    }
}
