using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using RenmeVia.Models;

namespace RenmeVia.Services
{
    /// <summary>
    /// Options bound from the "BekoToken" configuration section. Credentials and webhook values
    /// default to empty, so they must come from configuration before the service can sign in or
    /// accept webhooks.
    /// </summary>
    public sealed class BekoTokenOptions
    {
        public const string SectionName = "BekoToken";
        public string AuthBaseUrl { get; set; } = "https://auth.tokeninc.com";
        public string ApiBaseUrl { get; set; } = "https://xci.tokeninc.com";
        public string AuthEndpointPath { get; set; } = "/app-store/external/v1/auth/token";
        public string IntegrationEndpointPath { get; set; } = "/dtokc/integration/v1";
        public string ClientId { get; set; } = string.Empty;
        public string ClientSecret { get; set; } = string.Empty;
        /// <summary>
        /// Seconds, not milliseconds. A value of 60 allows one minute per request.
        /// </summary>
        public int RequestTimeoutSeconds { get; set; } = 60;
        public string WebhookAuthorizationToken { get; set; } = string.Empty;
        public string WebhookBaseUrl { get; set; } = string.Empty;
    }

    public sealed class BekoTokenSepetDurumResponse
    {
        public string SepetUuid { get; set; }
        public string Durum { get; set; } = string.Empty;
        public string SiparisUuid { get; set; }
        public string BasketId { get; set; }
        public decimal TalepTutar { get; set; }
        public decimal TamamlananTutar { get; set; }
        /// <summary>
        /// Nullable so a basket with no webhook result yet is told apart from any reported status.
        /// </summary>
        public int? WebhookStatus { get; set; }
        public DateTime? BaslangicZamani { get; set; }
        /// <summary>
        /// Stays null until the basket finishes.
        /// </summary>
        public DateTime? TamamlanmaZamani { get; set; }
    }
}
