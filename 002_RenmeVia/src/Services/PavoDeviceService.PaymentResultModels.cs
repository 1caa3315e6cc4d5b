/*
 * Nested in the device service, these immutable records describe payment outcomes: a public result
 * with sale identifiers, status, amounts and flags, most of them optional with null or false
 * defaults, and private records for a payment summary and a list of payment mediators. Being
 * records, they get value equality and support with-expressions.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace RenmeVia.Services
{
    public sealed partial class PavoDeviceService
    {
        public sealed partial record PavoPaymentResult(
            string? SaleNumber,
            string? SaleUid,
            int? StatusId,
            bool? IsInFlightSale,
            string Message,
            int? ResponseTransactionSequence = null,
            decimal? RemainingAmount = null,
            int? SaleId = null,
            bool? IsOffline = null,
            string? OrderNo = null,
            int? TypeId = null,
            bool? CancelRequested = null,
            bool? IsSuspendedSale = null,
            bool PendingOffline = false,
            decimal? GrossPrice = null,
            decimal? TotalPrice = null,
            decimal? RemainingPaymentAmount = null,
            string? PaymentFailureMessage = null,
            decimal? SuccessfulPaymentAmount = null,
            bool SuccessfulPaymentIncludesCash = false,
            bool SuccessfulPaymentIncludesCard = false);

        /// <summary>
        /// The successful amount is non-nullable, so "nothing paid" is 0m rather than null, while a
        /// missing failure message is null.
        /// </summary>
        private sealed record PavoPaymentSummary(
            string? FailureMessage,
            decimal SuccessfulAmount,
            bool IncludesCash,
            bool IncludesCard)
        {
            /// <summary>
            /// One instance is built by the property initializer and reused, so reading Empty
            /// allocates nothing; it means no message, zero amount, neither cash nor card.
            /// </summary>
            public static PavoPaymentSummary Empty { get; } = new(null, 0m, false, false);
        }

        /// <summary>
        /// The sequence stays null when none was supplied, and the list is typed IReadOnlyList,
        /// which offers no add or remove.
        /// </summary>
        private sealed record PavoPaymentMediatorsResult(
            IReadOnlyList<PavoPaymentMediator> Mediators,
            int? ResponseTransactionSequence);

        private sealed partial record PavoPaymentMediator(
            int Id,
            string Name,
            int PaymentTypeId,
            bool IsExternal,
            bool IsOffline,
            IReadOnlyList<int> OperationTypeIds);
    }
}
