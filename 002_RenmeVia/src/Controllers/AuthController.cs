/*
 * Serves the operator authentication API: a Basic-credential probe checks a local user against the
 * database and settles single-session conflicts, and other endpoints return the caller's profile,
 * list or end live operator sessions, log out, and build a SelfQR dashboard link. Session state
 * lives in the shared OperatorSessionTracker, keyed by the client-sent X-Client-Session header, so
 * the probe, listing, disconnect and logout all act on the same set. Permission checks go through
 * PermissionService, and every endpoint except the probe needs an authenticated user because of
 * the class-level attribute.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly PermissionService _permissionService;
    private readonly LicenseRuntimeService _licenseRuntimeService;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _selfQrOptions;
    private readonly OperatorSessionTracker _sessionTracker;

    public AuthController(SelfQrMenuClient selfQrMenuClient, PermissionService permissionService, LicenseRuntimeService licenseRuntimeService, IOptionsMonitor<SelfQrMenuOptions> selfQrOptions, OperatorSessionTracker sessionTracker)
    {
        _selfQrMenuClient = selfQrMenuClient;
        _permissionService = permissionService;
        _licenseRuntimeService = licenseRuntimeService;
        _selfQrOptions = selfQrOptions;
        _sessionTracker = sessionTracker;
    }

    /// <summary>
    /// The probe is anonymous because it checks credentials itself from the Basic header, not
    /// through the authentication pipeline.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("session-probe")]
    public async Task<ActionResult> SessionProbe(CancellationToken cancellationToken)
    {
        var authHeader = Request.Headers.Authorization.ToString();
        if (!authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return Unauthorized();
        }

        string username, password;
        try
        {
            // Skips the six characters of "Basic " and decodes the rest; a malformed base64
            // payload throws and ends in 401 through the catch.
            var credBytes = Convert.FromBase64String(authHeader[6..].Trim());
            // Splits at the first colon only, so passwords may contain colons: "bob:a:b" gives
            // username "bob" and password "a:b". A payload with no colon yields one part, so
            // reading credParts[1] throws and also ends in 401.
            var credParts = System.Text.Encoding.UTF8.GetString(credBytes).Split(':', 2);
            username = credParts[0];
            password = credParts[1];
        }
        catch
        {
            return Unauthorized();
        }

        var userId = await GetUserIdIfValidAsync(username, password, cancellationToken);
        if (userId is null)
        {
            return Unauthorized();
        }

        var clientSessionId = Request.Headers["X-Client-Session"].ToString().Trim();
        var forceSession = Request.Headers["X-Force-Session"].ToString().Trim();
        // Only the value "true", in any letter case, forces replacement; a missing header or any
        // other value does not.
        var forceSessionReplace = string.Equals(forceSession, "true", StringComparison.OrdinalIgnoreCase);

        // A revoked session id gets 410 so the client can tell its session was ended, unless the
        // caller forces a new session; an empty id skips this check.
        if (!forceSessionReplace && !string.IsNullOrWhiteSpace(clientSessionId) && _sessionTracker.IsRevoked(clientSessionId))
        {
            return StatusCode(StatusCodes.Status410Gone);
        }

        // Another live session for the same user blocks the probe with 409 unless forced. When
        // forced, all of the user's sessions except the caller's own id are revoked.
        if (_sessionTracker.HasAnotherActiveSession(userId, clientSessionId))
        {
            if (!forceSessionReplace)
            {
                return StatusCode(StatusCodes.Status409Conflict);
            }

            _sessionTracker.RevokeAllForUser(userId, clientSessionId);
        }

        return Ok(new { status = "ok" });
    }

    /// <summary>
    /// Returns the user's id only when a non-deleted row with that username exists and the stored
    /// hash verifies. Any database or verification exception is swallowed into null, so the caller
    /// answers 401 in every failure case.
    /// </summary>
    private static async Task<string?> GetUserIdIfValidAsync(string username, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);
            // The username is bound as a parameter, and LIMIT 1 takes a single match.
            using var cmd = new MySqlConnector.MySqlCommand(
                "SELECT Local_Kullanici_UUID, Parola FROM local_kullanici WHERE Kullanici_Adi = @u AND isDeleted = 0 LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@u", username);
            using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
            if (!await reader.ReadAsync(cancellationToken)) return null;
            var userId = reader.GetString(0);
            var stored = reader.GetString(1);
            return PasswordHasher.Verify(stored, password) ? userId : null;
        }
        catch
        {
            return null;
        }
    }

    [HttpGet("me")]
    public async Task<ActionResult<object>> Me(CancellationToken cancellationToken)
    {
        var current = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
        var runtime = await _licenseRuntimeService.GetCurrentSummaryAsync(cancellationToken);
        // sessionId echoes the request header as sent and is not checked against the tracker.
        return Ok(new
        {
            userId = current.UserId,
            username = current.Username,
            role = current.Role,
            isRoot = current.IsRoot,
            sessionId = HttpContext.Request.Headers["X-Client-Session"].ToString().Trim(),
            definitions = current.Definitions,
            permissions = current.Permissions,
            licenseRuntime = runtime
        });
    }

    [HttpGet("online-users")]
    public async Task<ActionResult<IReadOnlyList<OperatorSessionListItem>>> GetOnlineUsers(CancellationToken cancellationToken)
    {
        var canManage = await CanManageOperatorSessionsAsync(cancellationToken);
        if (!canManage)
        {
            return Forbid();
        }

        var currentSessionId = HttpContext.Request.Headers["X-Client-Session"].ToString().Trim();
        // A session is flagged as the caller's own only when its id equals the header exactly,
        // using ordinal comparison.
        var items = _sessionTracker.ListOnlineSessions()
            .Select(session => new OperatorSessionListItem(
                session.SessionId,
                session.UserId,
                session.Username,
                session.Role,
                session.IsRoot,
                string.Equals(session.SessionId, currentSessionId, StringComparison.Ordinal),
                session.ConnectedAtUtc,
                session.LastSeenAtUtc,
                session.RemoteAddress))
            .ToList();

        return Ok(items);
    }

    [HttpPost("online-users/{sessionId}/disconnect")]
    public async Task<ActionResult<object>> DisconnectOnlineUser(string sessionId, CancellationToken cancellationToken)
    {
        // Ending another operator's session takes the right to update users; reading them only lists.
        var canManage = await _permissionService.HasPermissionAsync(User, PermissionCatalog.Users, PermissionAction.Update, cancellationToken);
        if (!canManage)
        {
            return Forbid();
        }

        var normalizedSessionId = sessionId?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedSessionId))
        {
            return BadRequest(new { message = "Oturum secilmedi." });
        }

        // Revoke returns false for an unknown or already removed id, which is reported as 404.
        var removed = _sessionTracker.Revoke(normalizedSessionId);
        if (!removed)
        {
            return NotFound(new { message = "Oturum bulunamadi veya zaten kapatildi." });
        }

        return Ok(new { message = "Kullanici oturumu sonlandirildi." });
    }

    [HttpPost("logout")]
    public IActionResult Logout()
    {
        // Logout revokes only the caller's own session. Without the header it still returns 204,
        // and repeating it changes nothing.
        var clientSessionId = Request.Headers["X-Client-Session"].ToString().Trim();
        if (!string.IsNullOrWhiteSpace(clientSessionId))
        {
            _sessionTracker.Revoke(clientSessionId);
        }

        return NoContent();
    }

    [HttpGet("selfqr-dashboard-link")]
    public async Task<ActionResult<object>> GetSelfQrDashboardLink(CancellationToken cancellationToken)
    {
        var hasPermission = await _permissionService.HasPermissionAsync(User, "selfQrDashboard", PermissionAction.Read, cancellationToken);
        if (!hasPermission)
        {
            return Forbid();
        }

        // CurrentValue reads the options at call time, so configuration changes apply to later
        // requests.
        var value = _selfQrOptions.CurrentValue;
        if (!value.IsConfigured)
        {
            return BadRequest(new { message = "SelfQR host, kullanici ve parola ayarlari tamamlanmamis." });
        }

        try
        {
            var launch = await _selfQrMenuClient.BuildDashboardLaunchUrlAsync(value, cancellationToken);
            return Ok(new
            {
                launchUrl = launch.LaunchUrl,
                warning = launch.Warning,
                autoAuthenticated = launch.AutoAuthenticated
            });
        }
        catch (SelfQrMenuRequestException exception)
        {
            // Failed upstream SelfQR requests map to 502, while InvalidOperationException from
            // building the link maps to 400.
            return StatusCode(StatusCodes.Status502BadGateway, new { message = exception.Message });
        }
        catch (InvalidOperationException exception)
        {
            return BadRequest(new { message = exception.Message });
        }
    }

    /// <summary>
    /// Root users pass outright; others need read access on the "users" resource key, matched
    /// case-insensitively.
    /// </summary>
    private async Task<bool> CanManageOperatorSessionsAsync(CancellationToken cancellationToken)
    {
        var current = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
        if (current.IsRoot)
            return true;

        return current.Permissions.Any(item =>
            string.Equals(item.ResourceKey, "users", StringComparison.OrdinalIgnoreCase) &&
            item.CanRead);
    }
}
