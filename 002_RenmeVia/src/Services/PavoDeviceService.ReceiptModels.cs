/*
 * Declares nested records for the partial PavoDeviceService: a public cancellation result, plus
 * private types for receipt payments, a plan holding a read-only payment list, and a sale with
 * nullable identifiers and flags.
 */
using System;
using System.Collections.Generic;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    public sealed record PavoPaymentCancellationResult(
        string Message,
        int? StatusId,
        string SaleUuid);

    private sealed record PavoReceiptPayment(
        string PaymentId,
        DateTime PaymentDate,
        decimal Amount,
        bool IsCash,
        string PaymentType,
        string PosId,
        string Note);

    private sealed record PavoReceiptPlan(
        IReadOnlyList<PavoReceiptPayment> Payments);

    /// <summary>
    /// The nullable ints and bools keep an absent value distinct from zero or false.
    /// </summary>
    private sealed record PersistedPavoSale(
        string SaleGroupId,
        string OrderId,
        string PosId,
        string OrderNo,
        int? SaleId,
        string SaleNumber,
        string SaleUid,
        int? StatusId,
        int? TypeId,
        bool? IsOffline,
        bool? IsInFlightSale,
        bool? CancelRequested,
        bool? IsSuspendedSale);
}
