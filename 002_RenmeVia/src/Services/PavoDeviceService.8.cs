using System;
using System.Collections.Generic;

namespace RenmeVia.Services;

public sealed partial class PavoDeviceService
{
    /// <summary>
    /// Outcome of one terminal payment attempt. Most fields are nullable because the terminal may
    /// not report them. Success is required and the two verification flags default to false, so a
    /// result built without them counts as unverified.
    /// </summary>
    public sealed record PavoPaymentResult(
        string Message,
        string SaleUuid,
        int? StatusId,
        bool? IsCash,
        string PaymentType,
        int? PaymentTypeId,
        decimal? Amount,
        int? SaleId,
        bool? IsOffline,
        string PosId,
        int? CustomerId,
        bool? IsInFlightSale,
        bool? ConnectionLost,
        bool Success,
        decimal? Change,
        decimal? TaxAmount,
        decimal? TipAmount,
        string Variant,
        decimal? RequestedAmount,
        bool ExistingSaleTerminalVerified = false,
        bool TerminalResponseVerified = false);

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

    /// <summary>
    /// Same data as PavoReceiptPayment but without the IsCash flag.
    /// </summary>
    private sealed record LocalReceiptPayment(
        string PaymentId,
        DateTime PaymentDate,
        string PaymentType,
        decimal Amount,
        string PosId,
        string Note);

    /// <summary>
    /// Receipt plan holding its payments as a read-only list.
    /// </summary>
    private sealed record PavoReceiptPlan(
        IReadOnlyList<PavoReceiptPayment> Payments);

    /// <summary>
    /// Sale kept for later recovery. Its flags are nullable, so null means not recorded rather than
    /// false.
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
