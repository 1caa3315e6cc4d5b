/*
 * Starts a receipt-only sale on a Pavo device and holds one lock per POS id for the whole
 * exchange. It loads the POS and sale context, sends the sale with a fresh attempt id, and records
 * each attempt in the database. After a terminal or bank error it refreshes terminal data and
 * retries once. A single sequence cursor is shared by every device call in the run, and its final
 * value is written back when the run ends. PavoOptions holds the settings for these device calls.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    private async Task<PavoPaymentResult> StartReceiptOnlyAsync(
        MySqlConnection connection,
        string orderId,
        string paymentId,
        string posId,
        IReadOnlyList<PavoReceiptPayment> payments,
        IReadOnlyList<DetailQuantityItem>? detailQuantities,
        InvoiceCustomerInfo? invoiceCustomer,
        IReadOnlyList<LocalReceiptPayment>? localPayments,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            throw new InvalidOperationException("Pavo odemesi icin siparis kimligi gereklidir.");
        }

        if (string.IsNullOrWhiteSpace(paymentId))
        {
            throw new InvalidOperationException("Pavo odemesi icin odeme kimligi gereklidir.");
        }

        // Gets or creates a one-slot semaphore for this POS id, so sales on the same device run
        // one after another. The wait sits outside the try, so a cancellation while waiting never
        // reaches the Release in the finally.
        var deviceLock = DeviceLocks.GetOrAdd(posId, _ => new SemaphoreSlim(1, 1));
        await deviceLock.WaitAsync(cancellationToken);

        // Both start as null so the finally block can tell whether the POS loaded and whether
        // there is a sequence to save.
        PavoPosConfig? pos = null;
        PavoSequenceCursor? sequenceCursor = null;

        try
        {
            try
            {
                pos = await LoadPosAsync(connection, posId, cancellationToken);
                // The cursor starts at the stored sequence, and each device call below takes
                // numbers from it, including the mediator lookup, refresh and retry.
                sequenceCursor = new PavoSequenceCursor(pos.Sequence);
                var saleContext = await LoadSaleContextAsync(
                    connection,
                    orderId,
                    paymentId,
                    payments,
                    pos.ReceiptWidth,
                    detailQuantities,
                    invoiceCustomer,
                    cancellationToken);
                // The card payment mediator is resolved only for card payments and feeds both the
                // first attempt and the retry.
                int? cardPaymentMediator = saleContext.HasCardPayment
                    ? await ResolveCardPaymentMediatorAsync(pos, paymentId, sequenceCursor, cancellationToken)
                    : null;
                // Each attempt gets its own id, which replaces PaymentId in the context sent to
                // the device. The caller's paymentId is still used for logging and the mediator
                // lookup.
                var pavoSaleAttemptId = CreatePavoSaleAttemptId();
                var pavoSaleContext = saleContext with { PaymentId = pavoSaleAttemptId };
                var paymentResult = await SendAndWaitForSaleWithDeviceRecoveryAsync(
                    pos,
                    pavoSaleAttemptId,
                    pavoSaleContext,
                    sequenceCursor,
                    cardPaymentMediator,
                    cancellationToken);
                // A null reason means the device accepted the sale. Any text is the rejection
                // message used for marking and throwing.
                var firstFailureReason = BuildPavoPaymentRejectedMessage(paymentResult, saleContext.HasCardPayment);
                // The attempt is recorded whether or not it was rejected, so a failed attempt has
                // a row that can then be marked.
                await PersistReceiptSaleAsync(
                    connection,
                    orderId,
                    pavoSaleAttemptId,
                    posId,
                    localPayments,
                    detailQuantities,
                    paymentResult,
                    cancellationToken,
                    skipDetailUpdateWhenPavoFailed: firstFailureReason is null);

                if (!string.IsNullOrWhiteSpace(firstFailureReason))
                {
                    await MarkPersistedSaleFailureAsync(
                        connection,
                        pavoSaleAttemptId,
                        firstFailureReason,
                        cancellationToken);

                    // The single retry happens only for failures that call for a terminal refresh,
                    // and only when the device does not report the sale as still open. Other
                    // failures throw the first reason.
                    if (ShouldRefreshTerminalDataForPaymentFailure(paymentResult)
                        && !IsSaleStillOpenOnDevice(paymentResult))
                    {
                        var retryPavoSaleAttemptId = CreatePavoSaleAttemptId();
                        var retrySaleContext = saleContext with { PaymentId = retryPavoSaleAttemptId };

                        _logger.LogWarning(
                            "Pavo card payment returned terminal/bank system error for local payment {PaymentId}, Pavo attempt {PavoSaleAttemptId}. Refreshing terminal data and retrying once with Pavo attempt {RetryPavoSaleAttemptId}.",
                            paymentId,
                            pavoSaleAttemptId,
                            retryPavoSaleAttemptId);

                        try
                        {
                            // The refresh is tagged with the first attempt's id. Its errors are
                            // rethrown with the first rejection reason in front, so the caller
                            // sees both causes.
                            await RefreshTerminalDataAsync(pos, pavoSaleAttemptId, sequenceCursor, cancellationToken);
                        }
                        catch (Exception refreshException) when (
                            refreshException is InvalidOperationException
                            or HttpRequestException
                            or TaskCanceledException)
                        {
                            throw new InvalidOperationException(
                                $"{firstFailureReason} Pavo terminal verisi yenilenemedi: {refreshException.Message}".Trim());
                        }

                        // The retry reuses the same cursor and mediator, so its sequence numbers
                        // follow on from the refresh.
                        var retryPaymentResult = await SendAndWaitForSaleWithDeviceRecoveryAsync(
                            pos,
                            retryPavoSaleAttemptId,
                            retrySaleContext,
                            sequenceCursor,
                            cardPaymentMediator,
                            cancellationToken);

                        var retryFailureReason = BuildPavoPaymentRejectedMessage(retryPaymentResult, saleContext.HasCardPayment);
                        await PersistReceiptSaleAsync(
                            connection,
                            orderId,
                            retryPavoSaleAttemptId,
                            posId,
                            localPayments,
                            detailQuantities,
                            retryPaymentResult,
                            cancellationToken,
                            skipDetailUpdateWhenPavoFailed: retryFailureReason is null);

                        if (!string.IsNullOrWhiteSpace(retryFailureReason))
                        {
                            // The retry's reason is extended to say that data was refreshed and
                            // the same error came back. That text is both stored and thrown.
                            var retryDisplayReason =
                                $"{retryFailureReason} Pavo terminal verisi yenilenip islem bir kez yeniden denendi; cihaz/banka ayni hatayi dondurdu.";

                            await MarkPersistedSaleFailureAsync(
                                connection,
                                retryPavoSaleAttemptId,
                                retryDisplayReason,
                                cancellationToken);
                            throw new InvalidOperationException(retryDisplayReason);
                        }

                        // A successful retry's result replaces the failed first result as the
                        // value returned.
                        paymentResult = retryPaymentResult;
                    }
                    else
                    {
                        throw new InvalidOperationException(firstFailureReason);
                    }
                }

                return paymentResult;
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Pavo RestaurantSale timed out for payment {PaymentId}.", paymentId);
                throw new InvalidOperationException("Pavo cihazindan zamaninda yanit alinamadi.");
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Pavo RestaurantSale connection failed for payment {PaymentId}.", paymentId);
                throw new InvalidOperationException($"Pavo baglanti hatasi: {ex.Message}");
            }
        }
        finally
        {
            try
            {
                // The sequence is saved with CancellationToken.None, so numbers used on the device
                // are stored even when the call was cancelled or failed.
                if (pos is not null && sequenceCursor is not null)
                {
                    await AdvanceSequenceAsync(
                        connection,
                        pos.Id,
                        sequenceCursor.NextSequence,
                        CancellationToken.None);
                }
            }
            catch (Exception sequenceException)
            {
                _logger.LogWarning(sequenceException, "Pavo sequence update failed for POS {PosId}.", posId);
            }
            finally
            {
                // The release sits in an inner finally so the lock is freed even if saving the
                // sequence throws.
                deviceLock.Release();
            }
        }
    }
}

/// <summary>
/// Settings for the Pavo device calls. SectionName is the configuration section name for them.
/// </summary>
public sealed class PavoOptions
{
    public const string SectionName = "Pavo";

    public string Fingerprint { get; set; } = "PAVO-FINGERPRINT-PLACEHOLDER";

    public string RefererApp { get; set; } = "Brareto";

    public string RefererAppVersion { get; set; } = "1.0.0.1";

    public int RequestTimeoutSeconds { get; set; } = 180;

    public bool IgnoreCertificateErrors { get; set; } = true;

    public string DefaultReceiptWidth { get; set; } = "58mm";
}
