/*
 * Exposes three Beko Token endpoints: an anonymous webhook receiver, a basket status query and a
 * webhook registration action. The webhook and registration actions share
 * WebhookAuthorizationToken from BekoTokenOptions. Registration sends that token with the callback
 * URL, and the webhook then expects it back as a Bearer header. Webhook payloads go to
 * BekoTokenDeviceService, status queries go to the same service, and registration calls
 * BekoTokenApiClient directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    [ApiController]
    [Route("api/beko-token")]
    public class BekoTokenController : ControllerBase
    {
        private readonly BekoTokenDeviceService _service;
        private readonly BekoTokenApiClient _apiClient;
        private readonly BekoTokenOptions _options;
        private readonly ILogger<BekoTokenController> _logger;

        public BekoTokenController(
            BekoTokenDeviceService service,
            BekoTokenApiClient apiClient,
            IOptions<BekoTokenOptions> options,
            ILogger<BekoTokenController> logger)
        {
            _service = service;
            _apiClient = apiClient;
            // Options are read once when the controller is built, and all three actions use this
            // same snapshot.
            _options = options.Value;
            _logger = logger;
        }

        // ─── Webhook ──────────────────────────────────────────────────────────────
        // Beko Token → POST /api/beko-token/webhook
        // Bearer token Authorization header ile korunuyor.

        [HttpPost("webhook")]
        [AllowAnonymous]
        public async Task<IActionResult> ReceiveWebhook(
            [FromBody] BekoTokenWebhookPayload payload,
            CancellationToken cancellationToken)
        {
            // Webhook Token doğrulaması (opsiyonel — token tanimliysa)
            if (!string.IsNullOrWhiteSpace(_options.WebhookAuthorizationToken))
            {
                // A missing header yields an empty string, which can never match the expected
                // value, so the request is rejected.
                var incoming = Request.Headers.Authorization.ToString();
                var expected = "Bearer " + _options.WebhookAuthorizationToken;
                // The match is exact and ordinal, so a lowercase "bearer" or any extra whitespace
                // fails.
                if (!string.Equals(incoming, expected, StringComparison.Ordinal))
                {
                    _logger.LogWarning("Beko Token webhook: Yetkisiz istek. IP={IP}",
                        HttpContext.Connection.RemoteIpAddress);
                    return Unauthorized();
                }
            }

            // The payload is checked only after authorization, so an unauthorized caller gets 401
            // before any payload check.
            if (payload == null || string.IsNullOrWhiteSpace(payload.BasketID))
            {
                _logger.LogWarning("Beko Token webhook: Gecersiz payload.");
                return BadRequest("BasketID zorunludur.");
            }

            try
            {
                // All webhook processing is done in the service; this action only authenticates,
                // validates and maps the outcome.
                await _service.HandleWebhookAsync(payload, cancellationToken);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Beko Token webhook isleme hatasi. BasketID={Bid}", payload.BasketID);
                // Beko Token'a 200 donmek istiyoruz — kendi kayit hatamiz sorun degil
                return Ok(new { success = true, warning = ex.Message });
            }
        }

        // ─── Sepet Durum Sorgula ──────────────────────────────────────────────────

        [Authorize]
        [HttpGet("basket/{sepetUuid}/status")]
        [RequiresPermission("kasa", PermissionAction.Read)]
        public async Task<IActionResult> GetBasketStatus(
            string sepetUuid,
            CancellationToken cancellationToken)
        {
            // Blank or whitespace-only ids are rejected before the service is called.
            if (string.IsNullOrWhiteSpace(sepetUuid))
            {
                return BadRequest("sepetUuid zorunludur.");
            }

            try
            {
                // The id is trimmed before lookup, but the log in the catch block records the raw
                // value.
                var result = await _service.GetSepetDurumAsync(sepetUuid.Trim(), cancellationToken);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Beko Token sepet durum sorgu hatasi. UUID={U}", sepetUuid);
                // Any exception becomes a 500 problem response, with the exception message as its
                // detail.
                return Problem(ex.Message, statusCode: 500, title: "Sepet durum sorgusu basarisiz");
            }
        }

        // ─── Webhook URL Kaydi ────────────────────────────────────────────────────
        // Webhook URL'sini SetClientSettings ile Beko Token'a kaydeder

        [Authorize]
        [HttpPost("register-webhook")]
        [RequiresPermission("connection", PermissionAction.Create)]
        public async Task<IActionResult> RegisterWebhook(CancellationToken cancellationToken)
        {
            // Without a base URL no callback can be built, so registration stops before any
            // outbound call.
            if (string.IsNullOrWhiteSpace(_options.WebhookBaseUrl))
            {
                return BadRequest("appsettings.json icinde BekoToken:WebhookBaseUrl tanimli degil.");
            }

            // TrimEnd avoids a double slash: a base of "host/" or "host" both give
            // "host/api/beko-token/webhook", matching this controller's route.
            var callbackUrl = _options.WebhookBaseUrl.TrimEnd('/') + "/api/beko-token/webhook";

            try
            {
                // The same token the webhook check expects is sent here, and it may be blank, in
                // which case the webhook accepts every request.
                await _apiClient.SetClientSettingsAsync(callbackUrl,
                    _options.WebhookAuthorizationToken, cancellationToken);
                _logger.LogInformation("Beko Token webhook URL kaydedildi: {Url}", callbackUrl);
                return Ok(new { webhookUrl = callbackUrl });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Beko Token webhook URL kaydedilemedi.");
                // A failed registration is reported as a 500 problem response carrying the
                // exception message.
                return Problem(ex.Message, statusCode: 500, title: "Webhook kaydi basarisiz");
            }
        }
    }
}
