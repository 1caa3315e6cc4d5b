/*
 * Two data shapes: a status response that combines session identifiers with waiter-call flags, and
 * a snapshot of one waiter-call row. In the response, the waiter-call details are nullable and
 * stay null unless assigned, while the session strings default to empty. The snapshot's
 * Cagri_Zamani is non-nullable and reads DateTime.MinValue when never assigned.
 */
using System;

namespace RenmeVia.Models
{
    public sealed class SelfQrSessionStatusResponse
    {
        public bool SessionActive { get; set; }
        public string SessionUuid { get; set; } = string.Empty;
        public string SessionTableNo { get; set; } = string.Empty;
        public string SessionOrderId { get; set; } = string.Empty;
        public bool CustomerOrderingEnabled { get; set; }
        public bool WaiterCallEnabled { get; set; }
        public bool WaiterCallActive { get; set; }
        public string? WaiterCallId { get; set; }
        public string? WaiterCallReason { get; set; }
        public DateTime? WaiterCallRequestedAt { get; set; }
    }

    public sealed class SelfQrWaiterCallSnapshot
    {
        public string SelfQr_Garson_Cagri_UUID { get; set; } = string.Empty;
        public string SelfQr_Masa_Oturum_UUID { get; set; } = string.Empty;
        public string Masa_UUID { get; set; } = string.Empty;
        public string Masa_No { get; set; } = string.Empty;
        public string Siparis_UUID { get; set; } = string.Empty;
        public string? Alan_Adi { get; set; }
        public string? Cagri_Nedeni { get; set; }
        public DateTime Cagri_Zamani { get; set; }
    }
}
