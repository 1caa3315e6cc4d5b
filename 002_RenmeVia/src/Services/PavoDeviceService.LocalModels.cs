/*
 * Declares the private, immutable record types that the partial PavoDeviceService class uses to
 * pass cleanup counts, a network endpoint, order lines, sale data and local payment rows between
 * its methods.
 */
using RenmeVia.Models;

namespace RenmeVia.Services
{
    public sealed partial class PavoDeviceService
    {
        private sealed partial record LocalPavoSaleForCleanup;

        private sealed record PavoLocalCleanupSummary(int SaleCount, int PaymentCount, int DetailCount)
        {
            /// <summary>
            /// A shared all-zero summary. Records compare by value, so it equals any summary built
            /// from three zeros.
            /// </summary>
            public static readonly PavoLocalCleanupSummary Empty = new(0, 0, 0);
        }

        private sealed record PavoEndpoint(string Host, int Port);

        private sealed record PavoOrderItem(
            string Name,
            decimal Quantity,
            decimal UnitPrice,
            decimal Total,
            decimal KdvOranPercent,
            string Unit = null);

        /// <summary>
        /// Bundles one sale's identifiers, amounts, items, payments and receipt settings into a
        /// single value. Changing a field means making a copy with a with-expression.
        /// </summary>
        private sealed record PavoSaleContext(
            string OrderId,
            string PaymentId,
            decimal TotalAmount,
            decimal CashAmount,
            bool HasCardPayment,
            string SaleReason,
            string ReceiptWidth,
            string TableNo,
            DateTime OpenTime,
            IReadOnlyList<PavoOrderItem> Items,
            IReadOnlyList<PavoReceiptPayment> Payments,
            FiscalReceiptTextLabels Labels,
            InvoiceCustomerInfo InvoiceCustomer);

        private sealed partial record LocalReceiptPayment(
            string PaymentId,
            DateTime PaymentDate,
            string PaymentType,
            decimal Amount,
            string PosId,
            string Note);
    }
}
