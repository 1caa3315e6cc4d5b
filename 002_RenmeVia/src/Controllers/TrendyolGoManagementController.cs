/*
 * Forwards TrendyolGo management calls from authenticated callers to the management service. Read
 * endpoints go through ReadAsync, which returns the service's raw JSON text unchanged and turns
 * any exception into a 400 carrying its message. Write endpoints fill defaults for missing body
 * fields and call the service. They return the MarketplaceActionResult or test-order result as 200
 * on success or 400 on failure, and their exceptions are not caught here.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// TGO yönetim endpoint'leri — claim, mağaza durumu/teslimat alanı,
/// çalışma saatleri, menü, değerlendirme/puan ve test siparişi.
/// </summary>
[ApiController]
[Authorize]
[Route("api/marketplace/trendyolgo")]
public sealed class TrendyolGoManagementController : ControllerBase
{
    private readonly TrendyolGoManagementService _mgmt;

    public TrendyolGoManagementController(TrendyolGoManagementService mgmt)
    {
        _mgmt = mgmt;
    }

    /// <summary>
    /// Request bodies keep every field nullable; each action replaces a missing body or field with
    /// its own default rather than rejecting the request.
    /// </summary>
    public sealed class ClaimActionRequest
    {
        public List<string>? ClaimItemIds { get; set; }
    }

    public sealed class ClaimRejectRequest
    {
        public List<string>? ClaimItemIds { get; set; }
        public int? ReasonId { get; set; }
        public string? Note { get; set; }
    }

    public sealed class StoreStatusRequest
    {
        public string? Status { get; set; }
    }

    public sealed class DeliveryTimeRequest
    {
        public int? Min { get; set; }
        public int? Max { get; set; }
    }

    public sealed class ReviewReplyRequest
    {
        public string? Reply { get; set; }
    }

    public sealed class RawJsonRequest
    {
        public string? Json { get; set; }
    }

    /// <summary>
    /// Sends the string as-is with a JSON content type, without parsing it; a null, empty or
    /// whitespace-only response becomes {} so an empty upstream answer still yields a JSON object.
    /// </summary>
    private ContentResult Json(string raw)
        => Content(string.IsNullOrWhiteSpace(raw) ? "{}" : raw, "application/json");

    /// <summary>
    /// Catches every exception from the read, including an OperationCanceledException from the
    /// token, and reports it as 400 with only the message text, so the read endpoints answer 400
    /// instead of a server error.
    /// </summary>
    private async Task<IActionResult> ReadAsync(Func<Task<string>> read)
    {
        try
        {
            return Json(await read());
        }
        catch (Exception ex)
        {
            return BadRequest(new { Message = ex.Message });
        }
    }

    // ---------------------------------------------------------------- Claims

    [HttpGet("claims")]
    public Task<IActionResult> GetClaims(
        [FromQuery] long? startMs, [FromQuery] long? endMs,
        [FromQuery] int page = 0, [FromQuery] int size = 30, CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetClaimsRawAsync(startMs, endMs, page, size, ct));

    [HttpPost("claims/{claimId}/accept")]
    public async Task<ActionResult<MarketplaceActionResult>> AcceptClaim(
        string claimId, [FromBody] ClaimActionRequest body, CancellationToken ct)
    {
        // A missing body or missing list is sent as an empty item list rather than null.
        var r = await _mgmt.AcceptClaimAsync(claimId, body?.ClaimItemIds ?? new List<string>(), ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    [HttpPost("claims/{claimId}/reject")]
    public async Task<ActionResult<MarketplaceActionResult>> RejectClaim(
        string claimId, [FromBody] ClaimRejectRequest body, CancellationToken ct)
    {
        // Missing fields become an empty item list, reason id 0 and a null note; the service
        // receives these values, not an absent field.
        var r = await _mgmt.RejectClaimAsync(claimId,
            body?.ClaimItemIds ?? new List<string>(), body?.ReasonId ?? 0, body?.Note, ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    // ------------------------------------------------------------- Stores

    [HttpGet("stores")]
    public Task<IActionResult> GetStores(CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetStoresRawAsync(ct));

    [HttpGet("stores/{storeId}/delivery-areas")]
    public Task<IActionResult> GetDeliveryAreas(string storeId, CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetDeliveryAreasRawAsync(storeId, ct));

    [HttpPost("stores/{storeId}/status")]
    public async Task<ActionResult<MarketplaceActionResult>> SetStatus(
        string storeId, [FromBody] StoreStatusRequest body, CancellationToken ct)
    {
        // With no body or no status the store is set to OPEN, so an empty POST opens the store.
        var r = await _mgmt.SetStoreStatusAsync(storeId, body?.Status ?? "OPEN", ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    [HttpPost("stores/{storeId}/delivery-time")]
    public async Task<ActionResult<MarketplaceActionResult>> SetDeliveryTime(
        string storeId, [FromBody] DeliveryTimeRequest body, CancellationToken ct)
    {
        // Missing bounds are sent as 0; for example, a body with only Max 40 sends min 0 and max
        // 40.
        var r = await _mgmt.SetAverageDeliveryTimeAsync(storeId, body?.Min ?? 0, body?.Max ?? 0, ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    [HttpPost("stores/{storeId}/working-hours")]
    public async Task<ActionResult<MarketplaceActionResult>> SetWorkingHours(
        string storeId, [FromBody] RawJsonRequest body, CancellationToken ct)
    {
        // The working hours arrive as a JSON string inside the body and are passed on unparsed; a
        // missing one becomes {}.
        var r = await _mgmt.UpdateWorkingHoursAsync(storeId, body?.Json ?? "{}", ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    [HttpPost("stores/{storeId}/delivery-areas")]
    public async Task<ActionResult<MarketplaceActionResult>> SetDeliveryAreas(
        string storeId, [FromBody] RawJsonRequest body, CancellationToken ct)
    {
        // Same raw-JSON pass-through as working hours, applied to the delivery area definition.
        var r = await _mgmt.UpdateDeliveryAreasAsync(storeId, body?.Json ?? "{}", ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    [HttpGet("menu")]
    public Task<IActionResult> GetMenu([FromQuery] string storeId, CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetMenuRawAsync(storeId, ct));

    // ---------------------------------------------------------- Reviews

    [HttpGet("reviews/scores")]
    public Task<IActionResult> GetReviewScores(CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetReviewScoresRawAsync(ct));

    [HttpGet("reviews/comments")]
    public Task<IActionResult> GetReviewComments(
        [FromQuery] int page = 0, [FromQuery] int size = 30, CancellationToken ct = default)
        => ReadAsync(() => _mgmt.GetReviewCommentsRawAsync(page, size, ct));

    [HttpPost("reviews/{reviewId}/reply")]
    public async Task<ActionResult<MarketplaceActionResult>> ReplyReview(
        string reviewId, [FromBody] ReviewReplyRequest body, CancellationToken ct)
    {
        // A missing reply is sent as an empty string.
        var r = await _mgmt.ReplyReviewAsync(reviewId, body?.Reply ?? string.Empty, ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }

    // ---------------------------------------------------------- Test order

    [HttpPost("test-order")]
    public async Task<ActionResult<TrendyolGoTestOrderResult>> CreateTestOrder(
        [FromBody] RawJsonRequest body, CancellationToken ct)
    {
        // The test order payload is the caller's raw JSON; the result carries Succeeded like the
        // other writes, which chooses between 200 and 400.
        var r = await _mgmt.CreateTestOrderAsync(body?.Json ?? "{}", ct);
        return r.Succeeded ? Ok(r) : BadRequest(r);
    }
}
