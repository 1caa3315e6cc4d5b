/*
 * Sends a "receipt only" payment request to the device service that matches a POS terminal. The
 * terminal is either the one the caller picked or the default stored in print_settings.
 * StartReceiptOnlyAsync opens a database connection and resolves the POS row and its brand through
 * LoadTargetPosInfoAsync. It normalizes the brand with PaymentDeviceProviderCatalog, then forwards
 * the call to one injected device service. The test-printer provider is handled inside this class:
 * it prints in the background and simulates a sale. All other providers get the same arguments,
 * except that the resolved POS id replaces selectedPosId.
 */
using System.Globalization;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

/// <summary>
/// Holds no state besides the injected services. Each call opens and disposes its own connection.
/// </summary>
public sealed class PaymentReceiptDeviceRouterService
{
    private readonly PavoDeviceService _pavoDeviceService;
    private readonly PayGoDeviceService _payGoDeviceService;
    private readonly EltradeDirectFiscalService _eltradeDirectFiscalService;
    private readonly IngenicoDeviceService _ingenicoDeviceService;
    private readonly BekoTokenDeviceService _bekoTokenDeviceService;
    private readonly OdealDeviceService _odealDeviceService;
    private readonly InposDeviceService _inposDeviceService;
    private readonly HuginS1DeviceService _huginS1DeviceService;
    private readonly ReceiptPrintService _receiptPrintService;

    public PaymentReceiptDeviceRouterService(
        PavoDeviceService pavoDeviceService,
        PayGoDeviceService payGoDeviceService,
        EltradeDirectFiscalService eltradeDirectFiscalService,
        IngenicoDeviceService ingenicoDeviceService,
        BekoTokenDeviceService bekoTokenDeviceService,
        OdealDeviceService odealDeviceService,
        InposDeviceService inposDeviceService,
        HuginS1DeviceService huginS1DeviceService,
        ReceiptPrintService receiptPrintService)
    {
        _pavoDeviceService = pavoDeviceService;
        _payGoDeviceService = payGoDeviceService;
        _eltradeDirectFiscalService = eltradeDirectFiscalService;
        _ingenicoDeviceService = ingenicoDeviceService;
        _bekoTokenDeviceService = bekoTokenDeviceService;
        _odealDeviceService = odealDeviceService;
        _inposDeviceService = inposDeviceService;
        _huginS1DeviceService = huginS1DeviceService;
        _receiptPrintService = receiptPrintService;
    }

    /// <summary>
    /// Throws when orderId is blank, when no POS can be resolved, or when the resolved POS row is
    /// missing or deleted. Device services get target.PosId, the trimmed UUID read from the pos
    /// table, not the raw selectedPosId.
    /// </summary>
    public async Task<PrintOperationResponse> StartReceiptOnlyAsync(
        string orderId,
        decimal? requestedAmount,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? paymentIds = null,
        IReadOnlyList<DetailQuantityItem>? detailQuantities = null,
        string? paymentMode = null,
        string? selectedPosId = null,
        InvoiceCustomerInfo? invoiceCustomer = null)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            throw new InvalidOperationException("Odeme fis gonderimi icin siparis kimligi gereklidir.");
        }

        // The connection stays open until the method returns, which includes the whole awaited
        // device call, because it is disposed only at the end of this scope.
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        var target = await LoadTargetPosInfoAsync(connection, selectedPosId, cancellationToken);
        // A Sentos brand has no branch below, so it falls through to the _pavoDeviceService path,
        // as does any unrecognised brand.
        var provider = PaymentDeviceProviderCatalog.Normalize(target.Provider);

        if (provider == PaymentDeviceProviderCatalog.FisYazici)
        {
            // Local copies are captured by the background lambda so that it runs on its own values
            // after this method has returned.
            var receiptOrderId = orderId;
            IReadOnlyList<DetailQuantityItem>? receiptDetailQuantities = detailQuantities;
            // This print is not awaited. It runs on the thread pool with its own 30-second
            // timeout, so cancelling the caller's token does not stop it. Any exception it throws
            // is discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var printCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    await _receiptPrintService.PrintTestPaymentReceiptAsync(receiptOrderId, printCts.Token, receiptDetailQuantities);
                }
                catch
                {
                }
            });

            // Runs after the background print has only been started, so the two may overlap in any
            // order. A failure here is swallowed, and the success response below is still
            // returned.
            try
            {
                await _pavoDeviceService.SimulateTestSaleAsync(orderId, target.PosId, paymentIds, detailQuantities, cancellationToken);
            }
            catch
            {
            }

            // StatusId 6 is returned whatever happened in the print and the simulation above.
            return new PrintOperationResponse
            {
                Message = "Odeme tamamlandi (test cihazi). Fis arka planda yazdiriliyor.",
                StatusId = 6
            };
        }

        if (provider == PaymentDeviceProviderCatalog.EltradeA3)
        {
            return await _eltradeDirectFiscalService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.Ingenico)
        {
            return await _ingenicoDeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.PayGo)
        {
            return await _payGoDeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.BekoToken)
        {
            return await _bekoTokenDeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.Odeal)
        {
            return await _odealDeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.Inpos)
        {
            return await _inposDeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        if (provider == PaymentDeviceProviderCatalog.HuginS1)
        {
            return await _huginS1DeviceService.StartReceiptOnlyAsync(
                orderId,
                requestedAmount,
                cancellationToken,
                paymentIds,
                detailQuantities,
                paymentMode,
                target.PosId,
                invoiceCustomer);
        }

        // Default path for the Pavo brand and for any provider without its own branch above. Only
        // this path rebuilds the response instead of returning the service's result directly.
        var result = await _pavoDeviceService.StartReceiptOnlyAsync(
            orderId,
            requestedAmount,
            cancellationToken,
            paymentIds,
            detailQuantities,
            paymentMode,
            target.PosId,
            invoiceCustomer);

        // Only these four fields are copied into a fresh response. When the service returns a
        // blank message, the fixed text is used instead.
        return new PrintOperationResponse
        {
            Message = string.IsNullOrWhiteSpace(result.Message)
                ? "Pavo cihazina gonderildi."
                : result.Message,
            PendingOffline = result.PendingOffline,
            StatusId = result.StatusId,
            RemainingAmount = result.RemainingAmount
        };
    }

    /// <summary>
    /// An explicit selectedPosId wins after trimming, and the default is read only when it is null
    /// or whitespace. If both are empty, this throws before any pos query runs. The default lookup
    /// finishes before the reader below is opened on the same connection, which a MySqlConnector
    /// connection needs because it allows one active reader at a time.
    /// </summary>
    private static async Task<DevicePosProviderInfo> LoadTargetPosInfoAsync(
        MySqlConnection connection,
        string? selectedPosId,
        CancellationToken cancellationToken)
    {
        var posId = string.IsNullOrWhiteSpace(selectedPosId)
            ? await LoadDefaultPosIdAsync(connection, cancellationToken)
            : selectedPosId.Trim();

        if (string.IsNullOrWhiteSpace(posId))
        {
            throw new InvalidOperationException("Odeme fis gonderimi icin varsayilan POS tanimli degil. Baglanti sekmesinden 'Varsayilan POS' secin.");
        }

        // Soft-deleted terminals (isDeleted other than 0) are treated as not found.
        await using var command = new MySqlCommand(@"SELECT Pos_UUID, Pos_Marka
FROM pos
WHERE Pos_UUID = @id
  AND isDeleted = 0
LIMIT 1;", connection);
        command.Parameters.AddWithValue("@id", posId);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var found = await reader.ReadAsync(cancellationToken);
        if (!found)
        {
            throw new InvalidOperationException("Odeme fisi icin secilen POS bulunamadi.");
        }

        var providerOrdinal = reader.GetOrdinal("Pos_Marka");
        // A NULL Pos_Marka becomes "Pavo", which Normalize maps to the Pavo constant, so such a
        // terminal uses the default device service.
        var provider = reader.IsDBNull(providerOrdinal) ? "Pavo" : reader.GetString("Pos_Marka");
        return new DevicePosProviderInfo(reader.GetString("Pos_UUID").Trim(), provider);
    }

    /// <summary>
    /// Uses the print_settings row with the latest atTime as the current settings. It returns null
    /// when the table is empty, when the column is NULL or DBNull, or when the value is only
    /// whitespace, so the caller's single blank check covers all of these.
    /// </summary>
    private static async Task<string?> LoadDefaultPosIdAsync(MySqlConnection connection, CancellationToken cancellationToken)
    {
        await using var command = new MySqlCommand(@"SELECT Varsayilan_Pos_UUID
FROM print_settings
ORDER BY atTime DESC
LIMIT 1;", connection);

        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        if (scalar is null || scalar is DBNull)
        {
            return null;
        }

        var value = Convert.ToString(scalar, CultureInfo.InvariantCulture)?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// PosId is already trimmed. Provider is the raw brand text, which still needs Normalize.
    /// </summary>
    private sealed record DevicePosProviderInfo(string PosId, string Provider);
}
