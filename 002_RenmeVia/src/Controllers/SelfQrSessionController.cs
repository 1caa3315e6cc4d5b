/*
 * Serves SelfQR table-session endpoints over MySQL: two anonymous ones for reading a session's
 * status and raising a waiter call, and one authorized one for acknowledging a call. The anonymous
 * endpoints first pass a local-request policy and UUID normalization. They then read one joined
 * row through LoadSessionStateAsync, which works out whether the session is still active. A waiter
 * call runs in a transaction that reads the session with FOR UPDATE, writes a call row only when
 * no open call exists, commits, then re-reads state outside the transaction to build the response.
 * Acknowledging stamps the seen and close times on an open call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

[ApiController]
[Route("api/selfqr")]
public class SelfQrSessionController : ControllerBase
{
    /// <summary>
    /// Bound options that are handed to the local-request policy on every anonymous call.
    /// </summary>
    private readonly IOptions<SelfQrMenuOptions> _options;

    public SelfQrSessionController(IOptions<SelfQrMenuOptions> options)
    {
        _options = options;
    }

    [AllowAnonymous]
    [HttpGet("session/{sessionUuid}")]
    public async Task<ActionResult<Models.SelfQrSessionStatusResponse>> GetSessionStatus(string sessionUuid, CancellationToken cancellationToken)
    {
        // The policy check runs before UUID parsing and before any database work, so a rejected
        // caller never reaches the database.
        if (!SelfQrLocalRequestPolicy.IsAllowedRequest(HttpContext, _options.Value))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                message = "Bu endpoint yalnizca ayni makineden veya yetkili SelfQR sayfasindan yerel ag uzerinden cagrilabilir."
            });
        }

        // Invalid input yields null and a 400. Valid input is rewritten to lowercase hyphenated
        // form, e.g. "{0F8FAD5B-D9CB-469F-A165-70867728950E}" becomes
        // "0f8fad5b-d9cb-469f-a165-70867728950e", so it matches stored keys written the same way.
        var normalizedSessionUuid = NormalizeUuid(sessionUuid);
        if (normalizedSessionUuid is null)
        {
            return BadRequest(new { message = "SelfQR masa oturumu gecersiz." });
        }

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // A plain read without a transaction or lock. A missing session gives 404 and an inactive
        // one gives 409.
        var session = await LoadSessionStateAsync(connection, null, normalizedSessionUuid, forUpdate: false, cancellationToken);
        if (session is null)
        {
            return NotFound(new { message = "SelfQR masa oturumu bulunamadi. Lutfen QR kodu yeniden okutun." });
        }

        if (!session.SessionActive)
        {
            return Conflict(new { message = "SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun." });
        }

        return Ok(ToResponse(session));
    }

    [AllowAnonymous]
    [HttpPost("session/{sessionUuid}/waiter-call")]
    public async Task<ActionResult<Models.SelfQrSessionStatusResponse>> RequestWaiterCall(string sessionUuid, [FromBody] WaiterCallRequest request, CancellationToken cancellationToken)
    {
        if (!SelfQrLocalRequestPolicy.IsAllowedRequest(HttpContext, _options.Value))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new
            {
                message = "Bu endpoint yalnizca ayni makineden veya yetkili SelfQR sayfasindan yerel ag uzerinden cagrilabilir."
            });
        }

        var normalizedSessionUuid = NormalizeUuid(sessionUuid);
        if (normalizedSessionUuid is null)
        {
            return BadRequest(new { message = "SelfQR masa oturumu gecersiz." });
        }

        // WaiterCallReason wins over Reason whenever it is non-null, even if it is invalid. So {
        // WaiterCallReason: "x", Reason: "hesap" } yields "diger", and " Hesap " yields "hesap". A
        // missing body also yields "diger".
        var waiterCallReason = NormalizeWaiterCallReason(request?.WaiterCallReason ?? request?.Reason) ?? "diger";

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            // The FOR UPDATE read makes a concurrent waiter call for the same session wait until
            // this transaction commits. That waiting call then sees the open call through the join
            // and does not insert a second one.
            var session = await LoadSessionStateAsync(connection, transaction, normalizedSessionUuid, forUpdate: true, cancellationToken);
            if (session is null)
            {
                // Failures are thrown as InvalidOperationException so the catch below rolls back
                // and returns the message. Unlike the status endpoint, not-found and inactive
                // become 400 here.
                throw new InvalidOperationException("SelfQR masa oturumu bulunamadi. Lutfen QR kodu yeniden okutun.");
            }

            if (!session.SessionActive)
            {
                throw new InvalidOperationException("SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun.");
            }

            if (!session.WaiterCallEnabled)
            {
                throw new InvalidOperationException("Bu masa icin garson cagirma kapali.");
            }

            // An already open call is left untouched: its reason and call time are not updated,
            // and the request still succeeds.
            if (!session.WaiterCallActive)
            {
                await UpsertWaiterCallAsync(connection, transaction, session, waiterCallReason, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is turned into a 400. Any other exception propagates
            // out of the action.
            await transaction.RollbackAsync(cancellationToken);
            return BadRequest(new { message = ex.Message });
        }

        // Re-read after commit on the same connection, without a lock, so the response shows the
        // call just written or the one already open. A session closed in between yields 400.
        var refreshed = await LoadSessionStateAsync(connection, null, normalizedSessionUuid, forUpdate: false, cancellationToken);
        if (refreshed is null || !refreshed.SessionActive)
        {
            return BadRequest(new { message = "SelfQR masa oturumu artik aktif degil. Lutfen QR kodu yeniden okutun." });
        }

        return Ok(ToResponse(refreshed));
    }

    /// <summary>
    /// Needs an authenticated user with update permission on "kasa". The local-request policy is
    /// not applied here.
    /// </summary>
    [Authorize]
    [RequiresPermission("kasa", RenmeVia.Security.PermissionAction.Update)]
    [HttpPost("waiter-call/{callId}/ack")]
    public async Task<ActionResult<object>> AcknowledgeWaiterCall(string callId, CancellationToken cancellationToken)
    {
        var normalizedCallId = NormalizeUuid(callId);
        if (normalizedCallId is null)
        {
            return BadRequest(new { message = "Garson cagri anahtari gecersiz." });
        }

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // COALESCE keeps any timestamps already set. The Kapanis_Zamani IS NULL filter means an
        // already closed call matches no row.
        const string sql = @"UPDATE selfqr_garson_cagri
              SET Goruldu_Zamani = COALESCE(Goruldu_Zamani, @Now),
                  Kapanis_Zamani = COALESCE(Kapanis_Zamani, @Now),
                  Guncelleme_Zamani = @Now
              WHERE SelfQr_Garson_Cagri_UUID = @CallId
                AND Kapanis_Zamani IS NULL";

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@CallId", normalizedCallId);
        // Local server time, the same clock the upsert uses for call times.
        command.Parameters.AddWithValue("@Now", DateTime.Now);

        var updated = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero covers both an unknown id and a call that is already closed, so acknowledging twice
        // returns 404 the second time.
        if (updated == 0)
        {
            return NotFound(new { message = "Garson cagrisi bulunamadi." });
        }

        return Ok(new { message = "Garson cagrisi kapatildi." });
    }

    private static async Task<SelfQrSessionState?> LoadSessionStateAsync(
        MySqlConnection connection,
        MySqlTransaction? transaction,
        string sessionUuid,
        bool forUpdate,
        CancellationToken cancellationToken)
    {
        // The INNER JOIN drops sessions whose table row is missing, and those read as not found.
        // The call join brings only open calls (no close time), and LIMIT 1 keeps a single row
        // even if several open calls match.
        const string baseSql = @"SELECT s.SelfQr_Masa_Oturum_UUID,
       s.Alan_Adi,
       s.Masa_UUID,
       s.Masa_No,
       s.Siparis_UUID,
       s.Kapanis_Zamani AS Session_Kapanis_Zamani,
       m.isDeleted AS Masa_Silindi,
       m.SelfQr_Menu_Siparis_Aktif,
       m.SelfQr_Garson_Cagri_Aktif,
       o.Siparis_UUID AS Siparis_Satir_UUID,
       o.Odendi,
       c.SelfQr_Garson_Cagri_UUID,
    c.Cagri_Nedeni,
       c.Cagri_Zamani
FROM selfqr_masa_oturum s
INNER JOIN masa m ON m.Masa_UUID = s.Masa_UUID
LEFT JOIN siparis o ON o.Siparis_UUID = s.Siparis_UUID
LEFT JOIN selfqr_garson_cagri c ON c.SelfQr_Masa_Oturum_UUID = s.SelfQr_Masa_Oturum_UUID AND c.Kapanis_Zamani IS NULL
WHERE s.SelfQr_Masa_Oturum_UUID = @SessionUuid
LIMIT 1";

        // The lock suffix is added only when the caller passes forUpdate, which the waiter-call
        // path does inside its transaction.
        var sql = forUpdate ? baseSql + " FOR UPDATE" : baseSql;
        await using var command = new MySqlCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@SessionUuid", sessionUuid);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        var hasSessionCloseTime = !reader.IsDBNull(reader.GetOrdinal("Session_Kapanis_Zamani"));
        var tableDeleted = reader.GetBoolean("Masa_Silindi");
        var hasOrderLine = !reader.IsDBNull(reader.GetOrdinal("Siparis_Satir_UUID"));
        // Odendi is read only when the order row exists, because the LEFT JOIN leaves it NULL
        // otherwise.
        var isPaid = hasOrderLine && reader.GetBoolean("Odendi");
        var customerOrderingEnabled = reader.GetBoolean("SelfQr_Menu_Siparis_Aktif");
        var waiterCallEnabled = reader.GetBoolean("SelfQr_Garson_Cagri_Aktif");
        var waiterCallId = reader.IsDBNull(reader.GetOrdinal("SelfQr_Garson_Cagri_UUID")) ? null : reader.GetString("SelfQr_Garson_Cagri_UUID");
        var waiterCallReason = reader.IsDBNull(reader.GetOrdinal("Cagri_Nedeni")) ? null : reader.GetString("Cagri_Nedeni");
        var waiterCallRequestedAt = reader.IsDBNull(reader.GetOrdinal("Cagri_Zamani")) ? (DateTime?)null : reader.GetDateTime("Cagri_Zamani");

        // SessionActive needs all four conditions: no session close time, table not deleted, order
        // row present, and not paid. For example, a paid order makes the session inactive even
        // when no close time is set.
        return new SelfQrSessionState(
            SessionUuid: reader.GetString("SelfQr_Masa_Oturum_UUID"),
            AlanAdi: reader.IsDBNull(reader.GetOrdinal("Alan_Adi")) ? null : reader.GetString("Alan_Adi"),
            MasaUuid: reader.GetString("Masa_UUID"),
            TableNo: reader.GetString("Masa_No"),
            OrderId: reader.GetString("Siparis_UUID"),
            SessionActive: !hasSessionCloseTime && !tableDeleted && hasOrderLine && !isPaid,
            CustomerOrderingEnabled: customerOrderingEnabled,
            WaiterCallEnabled: waiterCallEnabled,
            WaiterCallId: waiterCallId,
            WaiterCallReason: waiterCallReason,
            WaiterCallRequestedAt: waiterCallRequestedAt);
    }

    /// <summary>
    /// On a duplicate key the existing row is reopened. MySQL evaluates the UPDATE assignments left
    /// to right, so both CASE checks read the old Kapanis_Zamani before the final assignment sets
    /// it to NULL. Putting that assignment first would make every reopen keep the old call time.
    /// For a closed row, Cagri_Zamani becomes now and Goruldu_Zamani is cleared; for an open row,
    /// both are kept.
    /// </summary>
    private static async Task UpsertWaiterCallAsync(
        MySqlConnection connection,
        MySqlTransaction transaction,
        SelfQrSessionState session,
        string? waiterCallReason,
        CancellationToken cancellationToken)
    {
        const string sql = @"INSERT INTO selfqr_garson_cagri (
                    SelfQr_Garson_Cagri_UUID,
                    SelfQr_Masa_Oturum_UUID,
                    Alan_Adi,
                    Masa_UUID,
                    Masa_No,
                    Siparis_UUID,
                      Cagri_Nedeni,
                    Cagri_Zamani,
                    Guncelleme_Zamani,
                    Goruldu_Zamani,
                    Kapanis_Zamani)
              VALUES (
                    @SelfQr_Garson_Cagri_UUID,
                    @SelfQr_Masa_Oturum_UUID,
                    @Alan_Adi,
                    @Masa_UUID,
                    @Masa_No,
                    @Siparis_UUID,
                      @Cagri_Nedeni,
                    @Now,
                    @Now,
                    NULL,
                    NULL)
              ON DUPLICATE KEY UPDATE
                    Alan_Adi = VALUES(Alan_Adi),
                    Masa_UUID = VALUES(Masa_UUID),
                    Masa_No = VALUES(Masa_No),
                    Siparis_UUID = VALUES(Siparis_UUID),
                        Cagri_Nedeni = VALUES(Cagri_Nedeni),
                    Cagri_Zamani = CASE WHEN Kapanis_Zamani IS NULL THEN Cagri_Zamani ELSE VALUES(Cagri_Zamani) END,
                    Guncelleme_Zamani = VALUES(Guncelleme_Zamani),
                    Goruldu_Zamani = CASE WHEN Kapanis_Zamani IS NULL THEN Goruldu_Zamani ELSE NULL END,
                    Kapanis_Zamani = NULL";

        await using var command = new MySqlCommand(sql, connection, transaction);
        // A fresh id is generated for each insert attempt. On the update path the existing row
        // keeps its own id.
        command.Parameters.AddWithValue("@SelfQr_Garson_Cagri_UUID", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("@SelfQr_Masa_Oturum_UUID", session.SessionUuid);
        // AlanAdi may be null, and it is written as SQL NULL.
        command.Parameters.AddWithValue("@Alan_Adi", (object?)session.AlanAdi ?? DBNull.Value);
        command.Parameters.AddWithValue("@Masa_UUID", session.MasaUuid);
        command.Parameters.AddWithValue("@Masa_No", session.TableNo);
        command.Parameters.AddWithValue("@Siparis_UUID", session.OrderId);
        command.Parameters.AddWithValue("@Cagri_Nedeni", (object?)waiterCallReason ?? DBNull.Value);
        command.Parameters.AddWithValue("@Now", DateTime.Now);

        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Maps the internal state to the API model. AlanAdi and MasaUuid stay internal and are not
    /// returned.
    /// </summary>
    private static Models.SelfQrSessionStatusResponse ToResponse(SelfQrSessionState session)
    {
        return new Models.SelfQrSessionStatusResponse
        {
            SessionUuid = session.SessionUuid,
            SessionTableNo = session.TableNo,
            SessionOrderId = session.OrderId,
            SessionActive = session.SessionActive,
            CustomerOrderingEnabled = session.CustomerOrderingEnabled,
            WaiterCallEnabled = session.WaiterCallEnabled,
            WaiterCallActive = session.WaiterCallActive,
            WaiterCallId = session.WaiterCallId,
            WaiterCallReason = session.WaiterCallReason,
            WaiterCallRequestedAt = session.WaiterCallRequestedAt
        };
    }

    private static string? NormalizeUuid(string? value)
    {
        // Guid.TryParse accepts several textual formats, and ToString() always emits the lowercase
        // 36-character "D" form.
        return Guid.TryParse(value, out var guid) ? guid.ToString() : null;
    }

    private static string? NormalizeWaiterCallReason(string? value)
    {
        // Trims and lowercases with the invariant culture, so "SIPARIS" maps to "siparis". Only
        // the three listed reasons pass; anything else, including an empty string, becomes null.
        return value?.Trim().ToLowerInvariant() switch
        {
            "hesap" => "hesap",
            "siparis" => "siparis",
            "diger" => "diger",
            _ => null
        };
    }

    /// <summary>
    /// A snapshot of one joined session row. SessionActive is already resolved when the row is
    /// read.
    /// </summary>
    private sealed record SelfQrSessionState(
        string SessionUuid,
        string? AlanAdi,
        string MasaUuid,
        string TableNo,
        string OrderId,
        bool SessionActive,
        bool CustomerOrderingEnabled,
        bool WaiterCallEnabled,
        string? WaiterCallId,
        string? WaiterCallReason,
        DateTime? WaiterCallRequestedAt)
    {
        /// <summary>
        /// Because the query joins only open calls, the presence of a call id means a call is
        /// currently open.
        /// </summary>
        public bool WaiterCallActive => !string.IsNullOrWhiteSpace(WaiterCallId);
    }

    /// <summary>
    /// Request body that accepts the reason under either of two property names. WaiterCallReason
    /// takes precedence when it is non-null.
    /// </summary>
    public sealed class WaiterCallRequest
    {
        public string? WaiterCallReason { get; set; }
        public string? Reason { get; set; }
    }
}
