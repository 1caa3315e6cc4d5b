/*
 * Starts a PayGo receipt-only payment by returning a payload for the client rather than calling a
 * device. It first reads the integration mode for the selected POS, falling back to configuration
 * and then to "AndroidUri". Any mode other than AndroidUri is refused. For AndroidUri it takes the
 * requested amount, or else the order's remaining balance from the database, converts it to cents
 * and pairs it with a new transaction id.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed class PayGoDeviceService
{
    /// <summary>
    /// Note markers that tag discount rows in siparis_odeme. The remaining-amount query subtracts
    /// rows that carry them.
    /// </summary>
    private const string DiscountNoteMarker = "__DISCOUNT__";
    private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";

    private readonly PayGoOptions _options;

    public PayGoDeviceService(IOptions<PayGoOptions> options)
    {
        _options = options.Value;
    }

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
        var integrationMode = await LoadIntegrationModeAsync(selectedPosId, cancellationToken);

        // Mode names are compared case-insensitively, so "androiduri" from the database is also
        // accepted.
        if (string.Equals(integrationMode, "AndroidUri", StringComparison.OrdinalIgnoreCase))
        {
            return await BuildAndroidUriResponseAsync(orderId.Trim(), requestedAmount, cancellationToken);
        }

        throw new InvalidOperationException(
            $"PayGo '{integrationMode}' modu bu sunucudan desteklenmiyor. Yalnizca AndroidUri modu desteklenmektedir.");
    }

    private async Task<PrintOperationResponse> BuildAndroidUriResponseAsync(
        string orderId,
        decimal? requestedAmount,
        CancellationToken cancellationToken)
    {
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        decimal amount;
        // Null, zero and negative requested amounts all fall through to computing the remaining
        // balance.
        if (requestedAmount is > 0)
        {
            amount = requestedAmount.Value;
        }
        else
        {
            amount = await ComputeRemainingAmountAsync(connection, orderId, cancellationToken);
            // Nothing is left to pay, so the response carries no PayGo payload.
            if (amount <= 0)
            {
                return new PrintOperationResponse
                {
                    Message = "Adisyon zaten tam odenmis.",
                    StatusId = 6,
                    RemainingAmount = amount
                };
            }
        }

        // The "N" format gives 32 hex digits with no hyphens, and the id keeps the first 16 of
        // them.
        var transactionId = Guid.NewGuid().ToString("N")[..16];
        // Rounds half away from zero. For example, 10.005 becomes 1000.5 and then 1001 cents.
        var amountCents = (long)Math.Round(amount * 100m, MidpointRounding.AwayFromZero);

        return new PrintOperationResponse
        {
            Message = "PayGo AndroidUri akisi baslatildi.",
            PayGoAndroidUri = new PayGoAndroidUriPayload
            {
                AmountCents = amountCents,
                TransactionId = transactionId,
                CurrencyCode = 949
            }
        };
    }

    /// <summary>
    /// The remaining amount is the sum of the order's detail amounts, minus the manually closed
    /// amount, minus payments that are unchecked or tagged as discounts. For example, details of
    /// 300, none closed, 100 unchecked and a 20 discount leave 180.
    /// </summary>
    private static async Task<decimal> ComputeRemainingAmountAsync(
        MySqlConnection connection,
        string orderId,
        CancellationToken cancellationToken)
    {
        // The fragment is placed straight into the query text and reads the same @id parameter
        // added below.
        var manualClosedSql = OrderPaymentState.ManualClosedAmountSql("@id");
        await using var command = new MySqlCommand(
            $"""
            SELECT
                COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0)
                            - {manualClosedSql}
                            - COALESCE((SELECT SUM(Tutar)
                                         FROM siparis_odeme p
                                         WHERE p.Siparis_UUID = @id
                                           AND (
                                               COALESCE(p.Odeme_Kontrol, 0) = 0
                                               OR p.Aciklama = @discountNoteMarker
                                               OR p.Aciklama LIKE @discountPercentPrefix
                                               OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                                               OR (
                                                   p.Odeme_Tipi = 'Nakit'
                                                   AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim'
                                               )
                                           )), 0)
              AS remaining;
            """,
            connection);
        command.Parameters.AddWithValue("@id", orderId);
        command.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
        // A trailing % makes the LIKE match any note that starts with the percent-discount prefix.
        command.Parameters.AddWithValue("@discountPercentPrefix", $"{DiscountPercentNotePrefix}%");
        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        // A null or DBNull result counts as 0, which the caller treats as fully paid.
        return scalar is null or DBNull
            ? 0m
            : Convert.ToDecimal(scalar, CultureInfo.InvariantCulture);
    }

    private async Task<string> LoadIntegrationModeAsync(
        string? selectedPosId,
        CancellationToken cancellationToken)
    {
        // Configuration wins when it is set. A blank setting falls back to "AndroidUri".
        var fallback = string.IsNullOrWhiteSpace(_options.DefaultIntegrationMode)
            ? "AndroidUri"
            : _options.DefaultIntegrationMode.Trim();

        // Without a selected POS the database is not queried at all.
        if (string.IsNullOrWhiteSpace(selectedPosId))
        {
            return fallback;
        }

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // Only a non-deleted POS row whose brand is PayGo can supply a mode.
        await using var command = new MySqlCommand(
            """
            SELECT Entegrasyon_Modu
            FROM pos
            WHERE Pos_UUID = @id
              AND Pos_Marka = 'PayGo'
              AND isDeleted = 0
            LIMIT 1;
            """,
            connection);
        command.Parameters.AddWithValue("@id", selectedPosId.Trim());

        var scalar = await command.ExecuteScalarAsync(cancellationToken);
        var modeFromDb = Convert.ToString(scalar, CultureInfo.InvariantCulture)?.Trim();

        // A missing row and an empty or blank mode column both return the fallback.
        return string.IsNullOrWhiteSpace(modeFromDb) ? fallback : modeFromDb;
    }
}

/// <summary>
/// Settings for PayGo. SectionName is the configuration section name, and DefaultIntegrationMode
/// feeds the fallback mode above.
/// </summary>
public sealed class PayGoOptions
{
    public const string SectionName = "PayGo";

    public string DefaultIntegrationMode { get; set; } = "AndroidUri";

    public int RequestTimeoutSeconds { get; set; } = 180;
}
