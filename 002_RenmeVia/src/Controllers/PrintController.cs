using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;
using System.Text.Json;

namespace RenmeVia.Controllers;

/// <summary>
/// Every action needs an authenticated user and also carries a RequiresPermission attribute naming
/// an area and an action. Each action maps an InvalidOperationException to a 400 problem and any
/// other exception to a 500 problem, with the exception message as the detail, so services signal
/// errors the caller can correct by throwing InvalidOperationException.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class PrintController : ControllerBase
{
    /// <summary>
    /// The services are injected once per controller instance. _sync is used only to call
    /// TriggerPushSoon after this controller writes order, payment or table rows.
    /// </summary>
    private readonly ReceiptPrintService                    _receiptPrintService;
    private readonly PaymentReceiptDeviceRouterService      _paymentReceiptDeviceRouterService;
    private readonly PavoDeviceService                      _pavoDeviceService;
    private readonly CatalogSyncService                     _sync;
    private readonly PermissionService _permissionService;

    public PrintController(
        ReceiptPrintService receiptPrintService,
        PaymentReceiptDeviceRouterService paymentReceiptDeviceRouterService,
        PavoDeviceService pavoDeviceService,
        CatalogSyncService sync,
        PermissionService permissionService)
    {
        _receiptPrintService  = receiptPrintService;
        _paymentReceiptDeviceRouterService = paymentReceiptDeviceRouterService;
        _pavoDeviceService = pavoDeviceService;
        _sync                 = sync;
        _permissionService    = permissionService;
    }

    /// <summary>
    /// The bill is printed first, and the table flag is queued only after PrintBillAsync returns
    /// without throwing, so a failed print never marks the table. The queued update runs on the
    /// thread pool without the request's cancellation token, so the response does not wait for it
    /// and it keeps running after the request ends.
    /// </summary>
    [HttpPost("bill")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintBill([FromBody] OrderPrintRequest request, CancellationToken cancellationToken)
    {
        // A whitespace-only OrderId is rejected here. The raw OrderId goes to the print service,
        // but the trimmed value goes to the table update.
        if (request == null || string.IsNullOrWhiteSpace(request.OrderId)) return BadRequest("OrderId zorunludur.");
        try
        {
            await _receiptPrintService.PrintBillAsync(request.OrderId, cancellationToken);
            // Hesap yazdirilinca siparisin masasi "hesap yazdirildi" olarak isaretlenir.
            _ = Task.Run(() => SetBillPrintedForOrderAsync(request.OrderId.Trim()));
            return Ok(new PrintOperationResponse { Message = "Hesap fisi yazdirildi." });
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Hesap fisi yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Hesap fisi yazdirilamadi");
        }
    }

    /// <summary>
    /// Prints the items of a single payment, which is looked up by PaymentUuid. Nothing is written
    /// to the database from this action.
    /// </summary>
    [HttpPost("payment-items")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintPaymentItems([FromBody] PaymentItemsPrintRequest request, CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.PaymentUuid)) return BadRequest("PaymentUuid zorunludur.");
        try
        {
            await _receiptPrintService.PrintPaymentItemsAsync(request.PaymentUuid, cancellationToken);
            return Ok(new PrintOperationResponse { Message = "Odeme fisi yazdirildi." });
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Odeme fisi yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Odeme fisi yazdirilamadi");
        }
    }

    /// <summary>
    /// Cleans the optional payment and detail filters, checks the optional invoice customer, and
    /// hands everything to the receipt router. Payments are marked as printed afterwards only when
    /// the router reports a captured receipt and the receipt is not pending offline.
    /// </summary>
    [HttpPost("payment-receipt")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintPaymentReceipt([FromBody] OrderPrintRequest request, CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.OrderId)) return BadRequest("OrderId zorunludur.");
        try
        {
            // A missing PaymentIds list stays null and is not turned into an empty list, so the
            // router can tell "not sent" apart from "sent". Blank ids are dropped and the rest are
            // trimmed. Duplicates are kept here and removed later in
            // MarkPaymentsReceiptPrintedAsync.
            var paymentIds = request.PaymentIds?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .ToList();

            // Entries with a blank DetailId or a quantity of zero or less are dropped. For
            // example, [{d1,2},{"",1},{d2,0}] becomes [{d1,2}]. A null list stays null.
            var detailQuantities = request.DetailQuantities
                ?.Where(dq => !string.IsNullOrWhiteSpace(dq.DetailId) && dq.Quantity > 0)
                .Select(dq => new DetailQuantityItem { DetailId = dq.DetailId.Trim(), Quantity = dq.Quantity })
                .ToList();

            // When no invoice customer is sent, this stays null and the receipt is started without
            // invoice data.
            InvoiceCustomerInfo? invoiceCustomer = null;
            if (request.InvoiceCustomer != null)
            {
                // NormalizeInvoiceCustomer returns null when a required field is missing. In that
                // case the normalized type is lost, so the error message below works out the type
                // again from the raw input.
                invoiceCustomer = NormalizeInvoiceCustomer(request.InvoiceCustomer);
                if (invoiceCustomer == null)
                {
                    // This uses the same rule as normalization: an explicit type alias wins, and
                    // otherwise an 11-digit tax number means individual. That keeps the error
                    // message in line with the checks that failed.
                    var customerType = NormalizeCustomerType(request.InvoiceCustomer.CustomerType, request.InvoiceCustomer.TaxNumber);
                    return BadRequest(customerType == "individual"
                        ? "Sahis/Gercek kisi faturasi icin ad soyad, 11 haneli TCKN, ulke, il ve ilce zorunludur."
                        : "Tuzel kisi faturasi icin unvan, vergi dairesi kodu, 10 haneli VKN, ulke, il ve ilce zorunludur.");
                }
                // The tax number is already digits only at this point. The checks go from general
                // to specific: first 10 or 11 digits, then the length the type requires. For
                // example, type "legal" with 11 digits passes this check but fails the 10-digit
                // check below.
                if (!IsValidTaxNumber(invoiceCustomer.TaxNumber))
                {
                    return BadRequest("VKN 10 haneli veya TCKN 11 haneli sayisal olmalidir.");
                }
                if (invoiceCustomer.CustomerType == "individual" && invoiceCustomer.TaxNumber.Length != 11)
                {
                    return BadRequest("Sahis/Gercek kisi icin TCKN 11 haneli sayisal olmalidir.");
                }
                if (invoiceCustomer.CustomerType != "individual" && invoiceCustomer.TaxNumber.Length != 10)
                {
                    return BadRequest("Tuzel kisi icin VKN 10 haneli sayisal olmalidir.");
                }
            }

            // Arguments are passed by position. PaymentMode and PosId are passed through as
            // received and are not checked here.
            var result = await _paymentReceiptDeviceRouterService.StartReceiptOnlyAsync(
                request.OrderId,
                request.Amount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                request.PaymentMode,
                request.PosId,
                invoiceCustomer);

            // Fis yakalandiysa secilen odemeler yazildi olarak isaretlenir.
            // Pavo offline yoluna dokunma.
            if (!result.PendingOffline && IsReceiptCapturedStatus(result.StatusId) && paymentIds is { Count: > 0 })
            {
                // The username is looked up only when payments will actually be marked. A failed
                // lookup gives null, and then the existing printer name on each row is kept or
                // left null.
                string? printedBy = await ResolveCurrentUsernameAsync(cancellationToken);
                await MarkPaymentsReceiptPrintedAsync(request.OrderId, paymentIds, printedBy, cancellationToken);
            }

            // The router result is returned with 200 whatever its StatusId is. A receipt that was
            // not captured is reported through the result, not through the HTTP status.
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Odeme fis gonderimi basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Odeme fis gonderimi basarisiz");
        }
    }

    /// <summary>
    /// Only the listed status ids count as captured. Null and every other value give false, which
    /// leaves the payments unmarked.
    /// </summary>
    private static bool IsReceiptCapturedStatus(int? statusId)
    {
        return statusId switch
        {
            3 or 4 or 5 or 6 or 9 or 18 or 19 or 20 or 22 => true,
            _ => false
        };
    }

    /// <summary>
    /// Any exception from the permission lookup is swallowed and gives null, and so does a blank
    /// username. Printing therefore never fails because the current user could not be resolved.
    /// </summary>
    private async Task<string?> ResolveCurrentUsernameAsync(CancellationToken cancellationToken)
    {
        try
        {
            var perms = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
            var name = perms.Username?.Trim();
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Runs two updates on one connection: first the chosen payments are flagged as
    /// receipt-printed, then the order is closed if its balance is now covered. Only MySqlException
    /// is caught here. Any other exception reaches the handlers in PrintPaymentReceipt after the
    /// receipt has already been started.
    /// </summary>
    private async Task MarkPaymentsReceiptPrintedAsync(
        string orderId,
        IReadOnlyList<string> paymentIds,
        string? printedBy,
        CancellationToken cancellationToken)
    {
        // Ids are trimmed and de-duplicated case-insensitively, so ["A"," a ","B"] becomes
        // ["A","B"] and each id gets exactly one SQL parameter.
        var ids = paymentIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // If every id was blank, this returns before opening a connection.
        if (ids.Count == 0) return;

        try
        {
            await using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);

            // One placeholder is made per id. For 3 ids this gives "@p0, @p1, @p2", and the loop
            // below binds values under the same indexes, so the two counts must stay equal.
            var inClause = string.Join(", ", ids.Select((_, i) => $"@p{i}"));
            // Sets Fis_Yazildi to 1. A non-blank Fis_Yazan_Kullanici already on the row is kept,
            // and only a blank or NULL one is filled with @printedBy. Odeme_Kontrol is reset to 0
            // only on rows whose Pavo_Satis_UUID is null or blank. The Siparis_UUID condition
            // limits the update to payments of this order, even if ids from other orders are sent.
            var updateSql = "UPDATE siparis_odeme SET Fis_Yazildi = 1, Fis_Yazan_Kullanici = COALESCE(NULLIF(TRIM(Fis_Yazan_Kullanici), ''), @printedBy), Odeme_Kontrol = CASE WHEN Pavo_Satis_UUID IS NULL OR TRIM(Pavo_Satis_UUID) = '' THEN 0 ELSE Odeme_Kontrol END WHERE Siparis_UUID = @orderId AND Siparis_Odeme_UUID IN (" + inClause + ")";

            await using var cmd = new MySqlCommand(updateSql, conn);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            // A null username is bound as DBNull, so the COALESCE stores NULL when the row had no
            // printer name.
            cmd.Parameters.AddWithValue("@printedBy", (object?)printedBy ?? DBNull.Value);
            for (var i = 0; i < ids.Count; i++)
            {
                cmd.Parameters.AddWithValue($"@p{i}", ids[i]);
            }
            await cmd.ExecuteNonQueryAsync(cancellationToken);

            // Kurye masasi disindaki siparis tamamen odendiyse kapatilir.
            const string closeSql = @"UPDATE siparis s
SET s.Odendi = 1, s.Odeme_Zamani = @now
WHERE s.Siparis_UUID = @orderId
  AND s.Odendi = 0
  AND NOT EXISTS (
      SELECT 1 FROM masa m
      WHERE m.Masa_UUID = s.Masa_UUID
        AND LOWER(TRIM(m.Masa_No)) = @kurye)
  AND (SELECT COALESCE(SUM(d.Tutar), 0) FROM siparis_detay d WHERE d.Siparis_UUID = s.Siparis_UUID) > 0
  AND (
        (SELECT COALESCE(SUM(d.Tutar), 0) FROM siparis_detay d WHERE d.Siparis_UUID = s.Siparis_UUID)
      - (SELECT COALESCE(SUM(p.Tutar), 0) FROM siparis_odeme p
         WHERE p.Siparis_UUID = s.Siparis_UUID
           AND (COALESCE(p.Fis_Yazildi, 0) = 1
             OR p.Aciklama = '__DISCOUNT__'
             OR p.Aciklama LIKE '__DISCOUNT_PERCENT__:%'
             OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
             OR (p.Odeme_Tipi = 'Nakit' AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim')))
      ) <= @tol";
            // Closes the order only if it is still unpaid, its table's trimmed lowercase Masa_No
            // is not @kurye, its detail total is above zero, and that total minus the printed and
            // discount-marked payments is at most @tol. Discount rows count whether or not they
            // are printed. Example: details 100, printed payments 60 and a discount row of 40
            // leave 0, so the order closes. With only 60 printed, 40 is left, which keeps the
            // order open for any tolerance below 40.
            await using var closeCmd = new MySqlCommand(closeSql, conn);
            // Odeme_Zamani is stored in the server's local time.
            closeCmd.Parameters.AddWithValue("@now", DateTime.Now);
            closeCmd.Parameters.AddWithValue("@orderId", orderId);
            // The SQL lowercases and trims Masa_No before comparing, so this value has to be given
            // in lowercase with no spaces around it.
            closeCmd.Parameters.AddWithValue("@kurye", "z-kurye");
            closeCmd.Parameters.AddWithValue("@tol", OrderPaymentState.BalanceTolerance);
            await closeCmd.ExecuteNonQueryAsync(cancellationToken);
            // The sync push is requested only after both updates have run. A MySqlException in
            // either update skips it.
            _sync.TriggerPushSoon();
        }
        catch (MySqlException)
        {
        }
    }

    /// <summary>
    /// Builds a trimmed copy of the customer: null strings become empty, TaxNumber keeps only its
    /// digits, and a blank Country becomes "Turkiye". It returns null when the name, tax number,
    /// country, city or district is missing, or when TaxOffice is missing for a non-individual. For
    /// individuals, CompanyName holds the full name, which must have at least two words. Tax number
    /// length is not checked here; the caller checks it.
    /// </summary>
    private static InvoiceCustomerInfo? NormalizeInvoiceCustomer(InvoiceCustomerInfo customer)
    {
        // The caller passes only non-null customers, so this branch matters only for other
        // callers.
        if (customer == null)
        {
            return null;
        }

        var normalized = new InvoiceCustomerInfo
        {
            Id = (customer.Id ?? string.Empty).Trim(),
            DatabaseId = customer.DatabaseId,
            CustomerType = NormalizeCustomerType(customer.CustomerType, customer.TaxNumber),
            CompanyName = (customer.CompanyName ?? string.Empty).Trim(),
            TaxOffice = (customer.TaxOffice ?? string.Empty).Trim(),
            TaxNumber = NormalizeTaxNumber(customer.TaxNumber),
            Phone = (customer.Phone ?? string.Empty).Trim(),
            EMail = (customer.EMail ?? string.Empty).Trim(),
            Address = (customer.Address ?? string.Empty).Trim(),
            District = (customer.District ?? string.Empty).Trim(),
            City = (customer.City ?? string.Empty).Trim(),
            Country = string.IsNullOrWhiteSpace(customer.Country) ? "Turkiye" : customer.Country.Trim()
        };

        // The type is read from the normalized value, so an alias such as "sahis", or an 11-digit
        // tax number with no type given, already counts as individual here.
        bool isIndividual = IsIndividualCustomer(normalized);

        if (string.IsNullOrWhiteSpace(normalized.CompanyName) ||
            (!isIndividual && string.IsNullOrWhiteSpace(normalized.TaxOffice)) ||
            string.IsNullOrWhiteSpace(normalized.TaxNumber) ||
            string.IsNullOrWhiteSpace(normalized.Country) ||
            string.IsNullOrWhiteSpace(normalized.City) ||
            string.IsNullOrWhiteSpace(normalized.District))
        {
            return null;
        }

        // For example, a single-word name fails here even when every other field is filled in.
        if (isIndividual && !HasFirstAndFamilyName(normalized.CompanyName))
        {
            return null;
        }

        return normalized;
    }

    /// <summary>
    /// Type aliases are compared after trimming and lowercasing. When no alias matches, the digit
    /// count decides: 11 digits means individual, and anything else, including an empty or 10-digit
    /// number, means legal. For example, (null, "123-456-789-01") gives individual, and ("x", "")
    /// gives legal.
    /// </summary>
    private static string NormalizeCustomerType(string? customerType, string? taxNumber)
    {
        var normalized = (customerType ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is "individual" or "real" or "sahis" or "gercek" or "1")
        {
            return "individual";
        }

        if (normalized is "legal" or "corporate" or "tuzel" or "2")
        {
            return "legal";
        }

        return NormalizeTaxNumber(taxNumber).Length == 11 ? "individual" : "legal";
    }

    private static bool IsIndividualCustomer(InvoiceCustomerInfo customer)
    {
        return string.Equals(customer.CustomerType, "individual", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits only on spaces and drops empty parts, so "  A   B " counts as 2 parts and passes,
    /// while "A" gives 1 part and fails.
    /// </summary>
    private static bool HasFirstAndFamilyName(string fullName)
    {
        return (fullName ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Length >= 2;
    }

    /// <summary>
    /// Keeps only the characters for which char.IsDigit is true and never returns null. For
    /// example, "TR 123-456" becomes "123456".
    /// </summary>
    private static string NormalizeTaxNumber(string? taxNumber)
    {
        return new string((taxNumber ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Checks only the length of the digit string. There is no checksum check.
    /// </summary>
    private static bool IsValidTaxNumber(string? taxNumber)
    {
        var normalized = NormalizeTaxNumber(taxNumber);
        return normalized.Length is 10 or 11;
    }

    /// <summary>
    /// Asks _pavoDeviceService to sync the order's receipts that were left pending offline. This is
    /// the follow-up step for payment-receipt results where PendingOffline was true.
    /// </summary>
    [HttpPost("payment-receipt/pending-sync")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PendingOfflineReceiptSyncResponse>> SyncPendingPaymentReceipt(
        [FromBody] OrderPrintRequest request,
        CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.OrderId))
        {
            return BadRequest("OrderId zorunludur.");
        }

        try
        {
            var result = await _pavoDeviceService.SyncPendingOfflineReceiptsAsync(request.OrderId, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pending offline Pavo senkronu basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pending offline Pavo senkronu basarisiz");
        }
    }

    /// <summary>
    /// Takes no input and returns whatever the service reports as pending on the device. It needs
    /// the "pavoPending" permission with Read, unlike the "kasa" actions.
    /// </summary>
    [HttpGet("pavo-device-pending")]
    [RequiresPermission("pavoPending", PermissionAction.Read)]
    public async Task<ActionResult<PavoDevicePendingSalesResponse>> GetPavoDevicePendingSales(CancellationToken cancellationToken)
    {
        try
        {
            var result = await _pavoDeviceService.GetDevicePendingSalesAsync(cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pavo cihaz bekleyen satis sorgusu basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pavo cihaz bekleyen satis sorgusu basarisiz");
        }
    }

    [HttpPost("pavo-device-pending/close")]
    [RequiresPermission("pavoPending", PermissionAction.Update)]
    public async Task<ActionResult<PavoDevicePendingCloseResponse>> ClosePavoDevicePendingSale(
        [FromBody] PavoDevicePendingCloseRequest request,
        CancellationToken cancellationToken)
    {
        // At least one of LocalSaleId, SaleNumber or OrderNo must be non-blank. The whole request
        // is passed on unchanged, so the service decides which identifier to use.
        if (request == null || (string.IsNullOrWhiteSpace(request.LocalSaleId) && string.IsNullOrWhiteSpace(request.SaleNumber) && string.IsNullOrWhiteSpace(request.OrderNo)))
        {
            return BadRequest("LocalSaleId, SaleNumber veya OrderNo zorunludur.");
        }

        try
        {
            var result = await _pavoDeviceService.CloseDevicePendingSaleAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pavo bekleyen satis kapatma basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pavo bekleyen satis kapatma basarisiz");
        }
    }

    [HttpPost("pavo-device-pending/reconcile")]
    [RequiresPermission("pavoPending", PermissionAction.Update)]
    public async Task<ActionResult<PavoDevicePendingReconcileResponse>> ReconcilePavoDevicePendingSale(
        [FromBody] PavoDevicePendingReconcileRequest request,
        CancellationToken cancellationToken)
    {
        // Reconciliation needs LocalSaleId specifically. The other identifiers are not enough
        // here.
        if (request == null || string.IsNullOrWhiteSpace(request.LocalSaleId))
        {
            return BadRequest("LocalSaleId zorunludur.");
        }

        try
        {
            var result = await _pavoDeviceService.ReconcileDevicePendingSaleAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pavo tahsilat dogrulama basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pavo tahsilat dogrulama basarisiz");
        }
    }

    [HttpPost("pavo-device/refresh-terminal")]
    [RequiresPermission("pavoPending", PermissionAction.Update)]
    public async Task<ActionResult<PavoDeviceMaintenanceResponse>> RefreshPavoTerminalData(
        [FromBody] PavoDeviceMaintenanceRequest? request,
        CancellationToken cancellationToken)
    {
        // The body is optional for this action, and a missing body becomes an empty request.
        request ??= new PavoDeviceMaintenanceRequest();
        // Action is overwritten after binding, so a client cannot use this endpoint to run a
        // different maintenance action through the shared RunDeviceMaintenanceAsync.
        request.Action = "updateTerminalData";

        try
        {
            var result = await _pavoDeviceService.RunDeviceMaintenanceAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pavo terminal yenileme basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pavo terminal yenileme basarisiz");
        }
    }

    [HttpPost("pavo-device/perform-eod")]
    [RequiresPermission("pavoPending", PermissionAction.Update)]
    public async Task<ActionResult<PavoDeviceMaintenanceResponse>> PerformPavoEod(
        [FromBody] PavoDeviceMaintenanceRequest request,
        CancellationToken cancellationToken)
    {
        // The confirmation is checked before Action is set, so a request without the confirmation
        // word never reaches the device.
        if (request == null || !IsPavoEodConfirmed(request.Confirmation))
        {
            return BadRequest("Pavo gunsonu icin Confirmation alanina GUNSONU yazilmalidir.");
        }

        // Forced here for the same reason as in RefreshPavoTerminalData.
        request.Action = "performEod";

        try
        {
            var result = await _pavoDeviceService.RunDeviceMaintenanceAsync(request, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Pavo gunsonu basarisiz");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Pavo gunsonu basarisiz");
        }
    }

    /// <summary>
    /// Trims and uppercases with invariant rules, so "gunsonu " becomes "GUNSONU" and "günsonu"
    /// becomes "GÜNSONU", and both are accepted. Null gives null and is rejected.
    /// </summary>
    private static bool IsPavoEodConfirmed(string? value)
    {
        var normalized = value?.Trim().ToUpperInvariant();
        return normalized is "GUNSONU" or "GÜNSONU";
    }

    [HttpPost("kitchen/unprinted")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<KitchenPrintResponse>> PrintUnprintedKitchen(CancellationToken cancellationToken)
    {
        try
        {
            var printedBy = await ResolveCurrentUsernameAsync(cancellationToken);
            // Passes no order id and false for the include-printed flag, unlike
            // PrintKitchenForOrder, which takes both from the request.
            var result = await _receiptPrintService.PrintUnprintedKitchenTicketsAsync(null, false, printedBy, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Adisyon yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Adisyon yazdirilamadi");
        }
    }

    [HttpPost("kitchen/details")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<KitchenPrintResponse>> PrintKitchenDetails(
        [FromBody] DetailsPrintRequest request,
        CancellationToken cancellationToken)
    {
        // A null request, a null list or an empty list is rejected here. A list with only blank
        // ids is rejected below with a different message.
        if (request?.DetailIds is not { Count: > 0 }) return BadRequest("DetailIds zorunludur.");

        // For example, [" d1", "D1", ""] becomes ["d1"], so the service never gets the same detail
        // twice.
        var ids = request.DetailIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (ids.Count == 0) return BadRequest("Gecerli DetailId bulunamadi.");

        try
        {
            var printedBy = await ResolveCurrentUsernameAsync(cancellationToken);
            var result = await _receiptPrintService.PrintKitchenDetailsByIdsAsync(ids, printedBy, cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Urun yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Urun yazdirilamadi");
        }
    }

    [HttpPost("kitchen/order")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<KitchenPrintResponse>> PrintKitchenForOrder(
        [FromBody] OrderPrintRequest request,
        CancellationToken cancellationToken)
    {
        if (request == null || string.IsNullOrWhiteSpace(request.OrderId))
            return BadRequest("OrderId zorunludur.");

        try
        {
            var printedBy = await ResolveCurrentUsernameAsync(cancellationToken);
            // IncludePrinted comes from the request, which lets a caller print the order's items
            // again even when they were already printed.
            var result = await _receiptPrintService.PrintUnprintedKitchenTicketsAsync(
                request.OrderId,
                request.IncludePrinted,
                printedBy,
                cancellationToken);
            return Ok(result);
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Siparis yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Siparis yazdirilamadi");
        }
    }

    [HttpPost("transfer-slip")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintTransferSlip(
        [FromBody] TransferSlipPrintRequest request,
        CancellationToken cancellationToken)
    {
        // Only the presence of both table numbers and at least one line is checked. The content of
        // each line is left to the print service.
        if (request == null ||
            string.IsNullOrWhiteSpace(request.SourceTableNo) ||
            string.IsNullOrWhiteSpace(request.TargetTableNo) ||
            request.Lines is not { Count: > 0 })
        {
            return BadRequest("Kaynak masa, hedef masa ve tasinan kalemler zorunludur.");
        }

        try
        {
            await _receiptPrintService.PrintTransferSlipAsync(request, cancellationToken);
            return Ok(new PrintOperationResponse { Message = "Tasima fisi yazdirildi." });
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Tasima fisi yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Tasima fisi yazdirilamadi");
        }
    }

    [HttpPost("discount-slip")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintDiscountSlip(
        [FromBody] DiscountSlipPrintRequest request,
        CancellationToken cancellationToken)
    {
        // Requires a table number and at least one discount line. The content of the lines is not
        // checked here.
        if (request == null ||
            string.IsNullOrWhiteSpace(request.TableNo) ||
            request.Lines is not { Count: > 0 })
        {
            return BadRequest("Masa ve indirim bilgisi zorunludur.");
        }

        try
        {
            await _receiptPrintService.PrintDiscountSlipAsync(request, cancellationToken);
            return Ok(new PrintOperationResponse { Message = "Indirim fisi yazdirildi." });
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Indirim fisi yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Indirim fisi yazdirilamadi");
        }
    }

    [HttpPost("cancel-slip")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> PrintCancelSlip(
        [FromBody] CancelSlipPrintRequest request,
        CancellationToken cancellationToken)
    {
        // The same presence checks apply as for the discount slip. Invalid lines are filtered out
        // later, when the archive row is saved.
        if (request == null ||
            string.IsNullOrWhiteSpace(request.TableNo) ||
            request.Lines is not { Count: > 0 })
        {
            return BadRequest("Masa ve iptal edilen kalemler zorunludur.");
        }

        // Oncelikle kaydi arsive al — yazici cevap vermese bile iptal kaydi kaybolmaz.
        string? slipId;
        // The archive row is written with Yazdirildi = 0 before printing. If saving fails, the
        // request ends with 500 and nothing is printed. If every line is invalid, the save returns
        // null and printing is still attempted, but no archive row exists.
        try
        {
            slipId = await SaveCancelSlipArchiveAsync(request, printed: false, cancellationToken);
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Iptal fisi kaydedilemedi");
        }

        // The print outcome is stored instead of returned right away, so the archive flag can be
        // updated before the response is built.
        bool printed = false;
        Exception? printError = null;
        try
        {
            await _receiptPrintService.PrintCancelSlipAsync(request, cancellationToken);
            printed = true;
        }
        catch (Exception ex)
        {
            printError = ex;
        }

        if (printed && !string.IsNullOrWhiteSpace(slipId))
        {
            // A failure while setting the flag is swallowed, so a successful print still returns
            // 200. The archive row then keeps Yazdirildi = 0 and lists as not printed.
            try { await MarkCancelSlipPrintedAsync(slipId!, cancellationToken); } catch { }
        }

        if (printError != null)
        {
            // The same 400/500 mapping as the other actions, applied after the archive work is
            // done.
            var status = printError is InvalidOperationException ? 400 : 500;
            return Problem(detail: printError.Message, statusCode: status, title: "Iptal fisi yazdirilamadi");
        }

        return Ok(new PrintOperationResponse { Message = "Iptal fisi yazdirildi." });
    }

    [HttpGet("cancel-slips")]
    [RequiresPermission("kasa")]
    public async Task<ActionResult<List<CancelSlipArchiveItem>>> GetCancelSlips(
        [FromQuery] int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // The limit is clamped to 1..500. For example, 0 becomes 1, 1000 becomes 500, and the
        // default is 100.
        var normalizedLimit = Math.Clamp(limit, 1, 500);
        var items = new List<CancelSlipArchiveItem>();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        // Newest cancellations come first, and Olusturma_Zamani breaks ties between slips with the
        // same cancellation time. There is no try/catch here, so database errors leave this action
        // unhandled.
        await using var cmd = new MySqlCommand(
            @"SELECT Iptal_Fis_UUID, Siparis_UUID, Masa_No, Iptal_Tarihi,
                     Kalem_Sayisi, Toplam_Miktar, Satirlar_Json,
                     Olusturan_Kullanici, Yazdirildi
              FROM iptal_fis
              ORDER BY Iptal_Tarihi DESC, Olusturma_Zamani DESC
              LIMIT @limit", conn);
        cmd.Parameters.AddWithValue("@limit", normalizedLimit);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Only Satirlar_Json, Siparis_UUID and Olusturan_Kullanici are checked for NULL. The
            // other columns are read directly.
            var linesJson = reader.IsDBNull(reader.GetOrdinal("Satirlar_Json"))
                ? null
                : reader.GetString("Satirlar_Json");

            // A row whose line JSON cannot be parsed lists with an empty Lines, so the rest of the
            // listing still returns.
            items.Add(new CancelSlipArchiveItem
            {
                Id = reader.GetString("Iptal_Fis_UUID"),
                OrderId = reader.IsDBNull(reader.GetOrdinal("Siparis_UUID"))
                    ? null
                    : reader.GetString("Siparis_UUID"),
                TableNo = reader.GetString("Masa_No"),
                CancelledAt = reader.GetDateTime("Iptal_Tarihi"),
                ItemCount = reader.GetInt32("Kalem_Sayisi"),
                TotalQuantity = reader.GetDecimal("Toplam_Miktar"),
                CreatedBy = reader.IsDBNull(reader.GetOrdinal("Olusturan_Kullanici"))
                    ? null
                    : reader.GetString("Olusturan_Kullanici"),
                Printed = reader.GetBoolean("Yazdirildi"),
                Lines = DeserializeCancelSlipLines(linesJson),
            });
        }

        return Ok(items);
    }

    [HttpPost("cancel-slips/{id}/reprint")]
    [RequiresPermission("kasa", PermissionAction.Update)]
    public async Task<ActionResult<PrintOperationResponse>> ReprintCancelSlip(
        string id,
        CancellationToken cancellationToken)
    {
        // The id is trimmed before the lookup, so an id padded with spaces still finds its row.
        var slipId = (id ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(slipId))
        {
            return BadRequest("Iptal fisi kimligi zorunludur.");
        }

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand(
            @"SELECT Siparis_UUID, Masa_No, Iptal_Tarihi, Satirlar_Json
              FROM iptal_fis
              WHERE Iptal_Fis_UUID = @id
              LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@id", slipId);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return NotFound("Iptal fisi bulunamadi.");
        }

        string? orderId = reader.IsDBNull(reader.GetOrdinal("Siparis_UUID"))
            ? null
            : reader.GetString("Siparis_UUID");
        var tableNo = reader.GetString("Masa_No");
        var cancelledAt = reader.GetDateTime("Iptal_Tarihi");
        var linesJson = reader.IsDBNull(reader.GetOrdinal("Satirlar_Json"))
            ? null
            : reader.GetString("Satirlar_Json");
        // The reader is closed here because the same connection is used again for the update
        // below, and a MySQL connection cannot run another command while a reader is open.
        await reader.CloseAsync();

        var request = new CancelSlipPrintRequest
        {
            TableNo = tableNo,
            OrderId = orderId,
            CancelledAt = cancelledAt,
            Lines = DeserializeCancelSlipLines(linesJson),
        };

        // A slip whose stored lines are missing or unreadable is reported as a 400 problem, and
        // the archive row is left as it was.
        if (request.Lines == null || request.Lines.Count == 0)
        {
            return Problem(
                detail: "Iptal fisinde yazdirilacak kalem bulunamadi.",
                statusCode: 400,
                title: "Iptal fisi yazdirilamadi");
        }

        try
        {
            // Yazdirildi is set only after the print call returns. If the update then fails, the
            // response is an error even though the slip was printed.
            await _receiptPrintService.PrintCancelSlipAsync(request, cancellationToken);
            await using var updateCmd = new MySqlCommand(
                "UPDATE iptal_fis SET Yazdirildi = 1 WHERE Iptal_Fis_UUID = @id", conn);
            updateCmd.Parameters.AddWithValue("@id", slipId);
            await updateCmd.ExecuteNonQueryAsync(cancellationToken);

            return Ok(new PrintOperationResponse { Message = "Iptal fisi yeniden yazdirildi." });
        }
        catch (InvalidOperationException ex)
        {
            return Problem(detail: ex.Message, statusCode: 400, title: "Iptal fisi yazdirilamadi");
        }
        catch (Exception ex)
        {
            return Problem(detail: ex.Message, statusCode: 500, title: "Iptal fisi yazdirilamadi");
        }
    }

    /// <summary>
    /// Keeps only lines with a non-blank product name and a quantity above zero, trims their text,
    /// and turns blank optional fields into null. It returns null without inserting anything when
    /// no line is left. For example, {A,2},{B,1},{"",3} stores 2 as Kalem_Sayisi and 3 as
    /// Toplam_Miktar.
    /// </summary>
    private async Task<string?> SaveCancelSlipArchiveAsync(
        CancelSlipPrintRequest request,
        bool printed,
        CancellationToken cancellationToken)
    {
        var lines = (request.Lines ?? new List<CancelSlipLineItem>())
            .Where(line => !string.IsNullOrWhiteSpace(line.ProductName) && line.Quantity > 0)
            .Select(line => new CancelSlipLineItem
            {
                ProductId = string.IsNullOrWhiteSpace(line.ProductId) ? null : line.ProductId.Trim(),
                CategoryId = string.IsNullOrWhiteSpace(line.CategoryId) ? null : line.CategoryId.Trim(),
                ProductName = line.ProductName.Trim(),
                Quantity = line.Quantity,
                Options = line.Options?.Where(option => !string.IsNullOrWhiteSpace(option)).Select(option => option.Trim()).ToList(),
                Note = string.IsNullOrWhiteSpace(line.Note) ? null : line.Note.Trim(),
            })
            .ToList();

        if (lines.Count == 0) return null;

        // Each call creates a new id, so every cancel request gets its own archive row. Reprints
        // reuse the existing row.
        var id = Guid.NewGuid().ToString();
        const string sql = @"INSERT INTO iptal_fis (
                  Iptal_Fis_UUID, Siparis_UUID, Masa_No, Iptal_Tarihi,
                  Kalem_Sayisi, Toplam_Miktar, Satirlar_Json,
                  Olusturan_Kullanici, Yazdirildi, Olusturma_Zamani)
              VALUES (
                  @id, @orderId, @tableNo, @cancelledAt,
                  @itemCount, @totalQuantity, @linesJson,
                  @createdBy, @printed, @createdAt)";

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand(sql, conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@orderId",
            string.IsNullOrWhiteSpace(request.OrderId) ? (object)DBNull.Value : request.OrderId.Trim());
        cmd.Parameters.AddWithValue("@tableNo", request.TableNo.Trim());
        // A missing CancelledAt falls back to the server's local time now.
        cmd.Parameters.AddWithValue("@cancelledAt", request.CancelledAt ?? DateTime.Now);
        cmd.Parameters.AddWithValue("@itemCount", lines.Count);
        cmd.Parameters.AddWithValue("@totalQuantity", lines.Sum(line => line.Quantity));
        // The cleaned lines are stored, not the raw request lines. This is the JSON that
        // DeserializeCancelSlipLines reads back for listing and reprinting.
        cmd.Parameters.AddWithValue("@linesJson", JsonSerializer.Serialize(lines));
        cmd.Parameters.AddWithValue("@printed", printed ? 1 : 0);
        // The creator is taken from User.Identity.Name, not from ResolveCurrentUsernameAsync, and
        // is stored as NULL when the identity has no name.
        cmd.Parameters.AddWithValue("@createdBy", (object?)User?.Identity?.Name ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@createdAt", DateTime.Now);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        return id;
    }

    /// <summary>
    /// Opens its own connection because the archive insert's connection has already been disposed
    /// by the time printing finishes.
    /// </summary>
    private static async Task MarkCancelSlipPrintedAsync(string slipId, CancellationToken cancellationToken)
    {
        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await using var cmd = new MySqlCommand(
            "UPDATE iptal_fis SET Yazdirildi = 1 WHERE Iptal_Fis_UUID = @id", conn);
        cmd.Parameters.AddWithValue("@id", slipId);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Blank input, a JSON null and any parse exception all give an empty list, so callers never
    /// get null.
    /// </summary>
    private static List<CancelSlipLineItem> DeserializeCancelSlipLines(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new List<CancelSlipLineItem>();
        try
        {
            return JsonSerializer.Deserialize<List<CancelSlipLineItem>>(json)
                   ?? new List<CancelSlipLineItem>();
        }
        catch
        {
            return new List<CancelSlipLineItem>();
        }
    }

    /// <summary>
    /// Sets the flag on the table that the order points to, and only if the table is not deleted.
    /// An unknown order makes the subquery NULL, so no row changes. Every exception is swallowed,
    /// because this runs detached from the request and has no caller to report to. TriggerPushSoon
    /// is called after the update runs, even when it changed no rows.
    /// </summary>
    private async Task SetBillPrintedForOrderAsync(string orderId)
    {
        try
        {
            await using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            await using var cmd = new MySqlCommand(
                @"UPDATE masa SET HesapYazdirildi = 1, atTime = @atTime
                  WHERE Masa_UUID = (SELECT Masa_UUID FROM siparis WHERE Siparis_UUID = @orderId LIMIT 1)
                    AND isDeleted = 0", conn);
            cmd.Parameters.AddWithValue("@atTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@orderId", orderId);
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
        }
        catch { }
    }
}
