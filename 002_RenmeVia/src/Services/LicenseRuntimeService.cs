/*
 * Keeps a locally cached license summary and refreshes it from a remote setup-resolve call at most
 * once every three minutes. GetCurrentSummaryAsync first runs TryRefreshFromRemoteAsync, which,
 * when the SelfQrMenu options are configured, asks SelfQrMenuClient for this device's resolution
 * and upserts it into the 'current' row of license_runtime_info. It then reads that row back into
 * a LocalLicenseRuntimeInfo. Refresh failures are logged rather than thrown, so callers get the
 * last stored summary, or null when no row exists. The throttle timestamp and a one-slot semaphore
 * are the instance state shared by concurrent callers.
 */
using System.Globalization;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

public sealed class LicenseRuntimeService
{
    /// <summary>
    /// Minimum gap between remote refresh attempts, counted from when an attempt starts, not from
    /// when it succeeds.
    /// </summary>
    private static readonly TimeSpan RefreshThrottle = TimeSpan.FromMinutes(3);
    private readonly ILogger<LicenseRuntimeService> _logger;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _optionsMonitor;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly CatalogSyncService _catalogSyncService;
    /// <summary>
    /// Single-slot gate, so at most one remote refresh and upsert run at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Starts at MinValue, so the first call always passes the throttle check.
    /// </summary>
    private DateTimeOffset _lastRefreshAttemptUtc = DateTimeOffset.MinValue;

    public LicenseRuntimeService(
        ILogger<LicenseRuntimeService> logger,
        IOptionsMonitor<SelfQrMenuOptions> optionsMonitor,
        SelfQrMenuClient selfQrMenuClient,
        CatalogSyncService catalogSyncService)
    {
        _logger = logger;
        _optionsMonitor = optionsMonitor;
        _selfQrMenuClient = selfQrMenuClient;
        _catalogSyncService = catalogSyncService;
    }

    /// <summary>
    /// Never fails because of the remote side; it only returns null when the local table has no
    /// 'current' row.
    /// </summary>
    public async Task<LocalLicenseRuntimeInfo?> GetCurrentSummaryAsync(CancellationToken cancellationToken)
    {
        await TryRefreshFromRemoteAsync(cancellationToken);
        return await LoadSummaryAsync(cancellationToken);
    }

    private async Task TryRefreshFromRemoteAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // Lock-free fast path. With the last attempt at minute 0, a call at minute 2 returns here;
        // a call at exactly minute 3 is not less than the throttle and goes on.
        if (now - _lastRefreshAttemptUtc < RefreshThrottle)
        {
            return;
        }

        // Awaited before the try, so a cancelled wait skips the finally and no unacquired slot is
        // released.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Re-checked under the gate, because a caller that waited may find another caller has
            // just refreshed.
            now = DateTimeOffset.UtcNow;
            if (now - _lastRefreshAttemptUtc < RefreshThrottle)
            {
                return;
            }

            // Stamped before the remote call, so a failing or unconfigured refresh is also retried
            // only after three minutes.
            _lastRefreshAttemptUtc = now;
            var options = _optionsMonitor.CurrentValue;
            if (!options.IsConfigured)
            {
                return;
            }

            var resolution = await _selfQrMenuClient.ResolveSetupInstallationAsync(
                options,
                _catalogSyncService.GetSelfQrDeviceKey(),
                cancellationToken);
            // A null resolution leaves the stored row untouched.
            if (resolution is null)
            {
                return;
            }

            await UpsertSummaryAsync(resolution, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception in the try, including cancellation during the remote call or the
            // upsert, is only logged. The caller then reads whatever row is stored.
            _logger.LogWarning(ex, "Lisans runtime ozeti uzak hosttan yenilenemedi.");
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Reads the single 'current' row; Install_Mode and License_Scope default to "full" and "main"
    /// when NULL, matching the defaults the upsert writes.
    /// </summary>
    private static async Task<LocalLicenseRuntimeInfo?> LoadSummaryAsync(CancellationToken cancellationToken)
    {
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT Summary_Key, Install_Mode, License_Scope, Main_License_ID,
                     Main_License_Expires_At, License_Expires_At, Plan_Kodu,
                     Client_License_ID, Client_License_Key, Client_License_Active,
                     Updated_At
              FROM license_runtime_info
              WHERE Summary_Key = 'current'
              LIMIT 1;
            """;

        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        return new LocalLicenseRuntimeInfo
        {
            InstallMode = GetNullableString(reader, "Install_Mode") ?? "full",
            LicenseScope = GetNullableString(reader, "License_Scope") ?? "main",
            MainLicenseId = GetNullableInt(reader, "Main_License_ID"),
            MainLicenseExpiresAt = GetNullableDate(reader, "Main_License_Expires_At"),
            LicenseExpiresAt = GetNullableDate(reader, "License_Expires_At"),
            PlanCode = GetNullableString(reader, "Plan_Kodu"),
            ClientLicenseId = GetNullableInt(reader, "Client_License_ID"),
            ClientLicenseKey = GetNullableString(reader, "Client_License_Key"),
            ClientLicenseActive = GetBool(reader, "Client_License_Active"),
            UpdatedAt = GetNullableDateTime(reader, "Updated_At")
        };
    }

    /// <summary>
    /// Every write uses Summary_Key 'current', the key LoadSummaryAsync reads. On a duplicate key
    /// the existing row's columns are overwritten and Updated_At is reset with NOW().
    /// </summary>
    private static async Task UpsertSummaryAsync(RemoteSetupResolveData resolution, CancellationToken cancellationToken)
    {
        var installMode = NormalizeOrDefault(resolution.InstallMode, "full");
        var licenseScope = NormalizeOrDefault(resolution.LicenseScope, "main");
        var mainLicenseExpiresAt = ParseNullableDate(resolution.MainLicenseExpiresAt);
        var licenseExpiresAt = ParseNullableDate(resolution.LicenseExpiresAt);

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            INSERT INTO license_runtime_info (
                    Summary_Key, Install_Mode, License_Scope, Main_License_ID,
                    Main_License_Expires_At, License_Expires_At, Plan_Kodu,
                    Client_License_ID, Client_License_Key, Client_License_Active,
                    Updated_At)
              VALUES (
                    'current', @installMode, @licenseScope, @mainLicenseId,
                    @mainLicenseExpiresAt, @licenseExpiresAt, @planCode,
                    @clientLicenseId, @clientLicenseKey, @clientLicenseActive,
                    NOW())
              ON DUPLICATE KEY UPDATE
                    Install_Mode = VALUES(Install_Mode),
                    License_Scope = VALUES(License_Scope),
                    Main_License_ID = VALUES(Main_License_ID),
                    Main_License_Expires_At = VALUES(Main_License_Expires_At),
                    License_Expires_At = VALUES(License_Expires_At),
                    Plan_Kodu = VALUES(Plan_Kodu),
                    Client_License_ID = VALUES(Client_License_ID),
                    Client_License_Key = VALUES(Client_License_Key),
                    Client_License_Active = VALUES(Client_License_Active),
                    Updated_At = NOW();
            """;

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@installMode", installMode);
        command.Parameters.AddWithValue("@licenseScope", licenseScope);
        // Null ids and dates become DBNull, so a missing remote value clears the stored column
        // instead of keeping the old one.
        command.Parameters.AddWithValue("@mainLicenseId", resolution.MainLicenseId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@mainLicenseExpiresAt", mainLicenseExpiresAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@licenseExpiresAt", licenseExpiresAt ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@planCode", NormalizeNullable(resolution.PlanCode) ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@clientLicenseId", resolution.ClientLicenseId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@clientLicenseKey", NormalizeNullable(resolution.ClientLicenseKey) ?? (object)DBNull.Value);
        // Only a value equal to false stores 0; every other value stores 1.
        command.Parameters.AddWithValue("@clientLicenseActive", resolution.ClientLicenseActive == false ? 0 : 1);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Trims and collapses empty or whitespace-only text to null, so "  " and null are stored the
    /// same way.
    /// </summary>
    private static string? NormalizeNullable(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Used for the two columns that must never be NULL in the summary.
    /// </summary>
    private static string NormalizeOrDefault(string? value, string fallback)
    {
        return NormalizeNullable(value) ?? fallback;
    }

    /// <summary>
    /// Turns remote date text into a date with no time part, or null when it is blank or
    /// unparseable.
    /// </summary>
    private static DateTime? ParseNullableDate(string? value)
    {
        var normalized = NormalizeNullable(value);
        if (normalized is null)
        {
            return null;
        }

        // Tries the exact formats first: date only, date with a space or a 'T' before the time,
        // and the round-trip "O" format.
        if (DateTime.TryParseExact(
            normalized,
            ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "O"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
            out var parsed))
        {
            // Only the day is kept; a value with a time part becomes that day at midnight.
            return parsed.Date;
        }

        // Falls back to a general invariant-culture parse for any other layout; text that still
        // fails becomes NULL rather than an error.
        return DateTime.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed)
            ? parsed.Date
            : null;
    }

    private static string? GetNullableString(MySqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }

    private static int? GetNullableInt(MySqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    /// <summary>
    /// NULL reads as false. Integer columns of any width count as true when non-zero, whatever type
    /// the driver returns.
    /// </summary>
    private static bool GetBool(MySqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        if (reader.IsDBNull(ordinal))
        {
            return false;
        }

        var raw = reader.GetValue(ordinal);
        return raw switch
        {
            bool value => value,
            sbyte value => value != 0,
            byte value => value != 0,
            short value => value != 0,
            int value => value != 0,
            long value => value != 0,
            _ => string.Equals(raw.ToString(), bool.TrueString, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Returns the day as yyyy-MM-dd text, dropping any time part.
    /// </summary>
    private static string? GetNullableDate(MySqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the time to the second, as yyyy-MM-dd HH:mm:ss text.
    /// </summary>
    private static string? GetNullableDateTime(MySqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// Dates are exposed as formatted strings, not DateTime values, in the formats produced by
/// GetNullableDate and GetNullableDateTime.
/// </summary>
public sealed class LocalLicenseRuntimeInfo
{
    public string InstallMode { get; set; } = "full";

    public string LicenseScope { get; set; } = "main";

    public int? MainLicenseId { get; set; }

    public string? MainLicenseExpiresAt { get; set; }

    public string? LicenseExpiresAt { get; set; }

    public string? PlanCode { get; set; }

    public int? ClientLicenseId { get; set; }

    public string? ClientLicenseKey { get; set; }

    public bool ClientLicenseActive { get; set; }

    public string? UpdatedAt { get; set; }
}
