using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Services;

namespace RenmeVia.Security;

/// <summary>
/// Checks "Authorization: Basic base64(user:pass)" against local_kullanici and issues the claims that
/// PermissionService reads. A client session id (X-Client-Session) is tracked; a revoked one is refused.
/// </summary>
public sealed class BasicAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly OperatorSessionTracker _sessionTracker;

    public BasicAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        OperatorSessionTracker sessionTracker)
        : base(options, logger, encoder)
    {
        _sessionTracker = sessionTracker;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticateResult.NoResult();
        }

        string username, password;
        try
        {
            var parts = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':', 2);
            if (parts.Length != 2) return AuthenticateResult.Fail("Gecersiz kimlik bilgisi.");
            username = parts[0];
            password = parts[1];
        }
        catch (FormatException)
        {
            return AuthenticateResult.Fail("Gecersiz kimlik bilgisi.");
        }

        string userId, role, stored;
        bool isRoot;
        await using (var conn = DatabaseHelper.GetConnection())
        {
            await conn.OpenAsync(Context.RequestAborted);
            await using var cmd = new MySqlCommand(
                "SELECT Local_Kullanici_UUID, Parola, Kullanici_Rol, IsRoot FROM local_kullanici WHERE Kullanici_Adi = @u AND isDeleted = 0 LIMIT 1", conn);
            cmd.Parameters.AddWithValue("@u", username);
            await using var reader = await cmd.ExecuteReaderAsync(Context.RequestAborted);
            if (!await reader.ReadAsync(Context.RequestAborted))
            {
                return AuthenticateResult.Fail("Kullanici adi veya parola hatali.");
            }

            userId = reader.GetString(0);
            stored = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
            role = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
            isRoot = !reader.IsDBNull(3) && reader.GetBoolean(3);
        }

        if (!PasswordHasher.Verify(stored, password))
        {
            return AuthenticateResult.Fail("Kullanici adi veya parola hatali.");
        }

        var sessionId = Request.Headers[OperatorSessionTracker.ClientSessionHeaderName].ToString().Trim();
        if (_sessionTracker.IsRevoked(sessionId))
        {
            return AuthenticateResult.Fail("Oturum sonlandirildi.");
        }

        _sessionTracker.Touch(sessionId, userId, username, role, isRoot, Request.Path, Context.Connection.RemoteIpAddress?.ToString());

        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, userId),
            new(ClaimTypes.Name, username),
            new(ClaimTypes.Role, role)
        };
        if (isRoot)
        {
            claims.Add(new Claim(AuthClaimTypes.IsRoot, "1"));
        }

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}
