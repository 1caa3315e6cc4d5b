/*
 * Receives Yemeksepeti order webhooks and serves integration status and order lookups, delegating
 * each step to the shared integration service. The webhook reads the raw request body and the
 * Authorization header and hands them to the service unchanged. The service's exceptions are
 * translated here into HTTP status codes. The read endpoints return whatever the service produces,
 * adding only a 404 for a missing order.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// Yemeksepeti Platform Services entegrasyonu: siparis webhook'u ve entegrasyon durumu.
/// </summary>
[ApiController]
[Authorize]
[Route("api/yemeksepeti")]
public sealed class YemeksepetiController : ControllerBase
{
    private readonly YemeksepetiIntegrationService _integrationService;

    public YemeksepetiController(YemeksepetiIntegrationService integrationService)
    {
        _integrationService = integrationService;
    }

    /// <summary>
    /// Yemeksepeti Platform Services siparis webhook'u. Ham govde ve
    /// Authorization basligi entegrasyon servisine iletilir.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("webhook")]
    public async Task<IActionResult> ReceiveWebhook(CancellationToken cancellationToken)
    {
        // The body is read as raw UTF-8 text rather than model-bound, so the service receives
        // exactly the bytes that were sent.
        using var reader = new StreamReader(Request.Body, System.Text.Encoding.UTF8);

        var payload = await reader.ReadToEndAsync();

        try
        {
            // Because the action is AllowAnonymous, credentials are checked by the service using
            // the header string; a missing header becomes an empty string.
            var result = await _integrationService.EnqueueWebhookAsync(payload, Request.Headers.Authorization.ToString(), cancellationToken);
            // A repeated delivery answers 200 and a newly queued one answers 202, both carrying
            // the same result object.
            return result.Duplicate ? Ok(result) : Accepted(result);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Unauthorized(new { message = ex.Message });
        }
        catch (InvalidDataException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException, including subclasses, maps to 409; exceptions of
            // other types are not caught here.
            return Conflict(new { message = ex.Message });
        }
    }

    [HttpGet("status")]
    public async Task<ActionResult<YemeksepetiIntegrationStatus>> GetStatus(CancellationToken cancellationToken)
    {
        var status = await _integrationService.GetStatusAsync(cancellationToken);
        return Ok(status);
    }

    [HttpGet("orders")]
    public async Task<ActionResult<IReadOnlyList<YemeksepetiOrderSummary>>> GetOrders(
        [FromQuery] int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // The controller passes limit through unbounded, so a query such as limit=0 or limit=-5
        // reaches the service as is.
        var orders = await _integrationService.GetRecentOrdersAsync(limit, cancellationToken);
        return Ok(orders);
    }

    [HttpGet("orders/{orderId}")]
    public async Task<ActionResult<YemeksepetiOrderDetail>> GetOrder(string orderId, CancellationToken cancellationToken)
    {
        var order = await _integrationService.GetOrderAsync(orderId, cancellationToken);
        // A null from the service is the only not-found case.
        if (order is null)
        {
            return NotFound(new { message = "Yemeksepeti siparisi bulunamadi." });
        }
        return Ok(order);
    }
}
