/*
 * Exposes Yemeksepeti vendor data and outlet control for management clients. The read endpoints
 * pass the service's raw JSON text straight through without parsing it. All of them share a single
 * wrapper that turns any failure into a 400 carrying the exception message. Setting outlet status
 * goes through a typed request body, and the service's success flag decides between 200 and 400.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// Yemeksepeti Platform Services yonetim/veri-cekme endpoint'leri.
/// </summary>
[ApiController]
[Authorize]
[Route("api/marketplace/yemeksepeti")]
public sealed class YemeksepetiManagementController : ControllerBase
{
    private readonly YemeksepetiIntegrationService _ys;

    public YemeksepetiManagementController(YemeksepetiIntegrationService ys)
    {
        _ys = ys;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes "{}", so the response body is always JSON. For
    /// example, a service that returns "" still yields an empty object.
    /// </summary>
    private ContentResult Json(string raw) =>
        Content(string.IsNullOrWhiteSpace(raw) ? "{}" : raw, "application/json");

    /// <summary>
    /// The service call runs inside the try, so exceptions thrown while building or awaiting the
    /// task are both caught.
    /// </summary>
    private async Task<IActionResult> ReadAsync(Func<Task<string>> read)
    {
        try
        {
            var raw = await read();
            return Json(raw);
        }
        catch (Exception ex)
        {
            // Every exception type maps to 400 here, unlike the webhook controller, which
            // separates 401, 400 and 409.
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>Magazanin acik/kapali durumu.</summary>
    [HttpGet("outlet-status")]
    public Task<IActionResult> GetOutletStatus(CancellationToken ct = default) =>
        ReadAsync(() => _ys.GetOutletStatusRawAsync(ct));

    /// <summary>Magaza katalogu.</summary>
    [HttpGet("catalog")]
    public Task<IActionResult> GetCatalog(CancellationToken ct = default) =>
        ReadAsync(() => _ys.GetCatalogRawAsync(ct));

    /// <summary>Kategoriler.</summary>
    [HttpGet("categories")]
    public Task<IActionResult> GetCategories(CancellationToken ct = default) =>
        ReadAsync(() => _ys.GetCategoriesRawAsync(ct));

    /// <summary>Magaza siparisleri.</summary>
    [HttpGet("orders")]
    public Task<IActionResult> GetVendorOrders(CancellationToken ct = default) =>
        ReadAsync(() => _ys.GetVendorOrdersRawAsync(ct));

    /// <summary>Tek siparis.</summary>
    [HttpGet("orders/{orderId}")]
    public Task<IActionResult> GetOrder(string orderId, CancellationToken ct = default) =>
        ReadAsync(() => _ys.GetOrderRawAsync(orderId, ct));

    /// <summary>Outlet status request opsiyonlari.</summary>
    public sealed class OutletStatusRequest
    {
        public string? Status { get; set; }
        public string? ClosedReason { get; set; }
        public string? ClosedUntil { get; set; }
    }

    /// <summary>Magazayi acar/kapatir.</summary>
    [HttpPost("outlet-status")]
    public async Task<ActionResult<MarketplaceActionResult>> SetOutletStatus(
        [FromBody] OutletStatusRequest body, CancellationToken ct)
    {
        // A missing body or a null Status both default to "OPEN"; the closing reason and the
        // closed-until value may stay null.
        var result = await _ys.SetOutletStatusAsync(body?.Status ?? "OPEN", body?.ClosedReason, body?.ClosedUntil, ct);
        // A failure returns the same result object with 400, so clients get its details either
        // way.
        return result.Succeeded ? Ok(result) : BadRequest(result);
    }
}
