/*
 * Wraps the API client for store, claim, menu and review management. Every public method first
 * loads options from the settings service, requires CanCallMealApi, and then makes one client
 * call. Read methods return the response root as raw JSON text and let exceptions reach the
 * caller, including the missing-configuration one. Write methods go through RunAsync, which turns
 * any exception into a logged warning and a failed MarketplaceActionResult, so callers get a
 * result instead of an exception. CreateTestOrderAsync uses the same catch pattern but returns its
 * own result type, which carries the response JSON.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace RenmeVia.Services;

public sealed class TrendyolGoManagementService(
    ILogger<TrendyolGoManagementService> logger,
    TrendyolGoApiClient apiClient,
    MarketplaceIntegrationSettingsService settingsService)
{
    /// <summary>
    /// Options are fetched on each call rather than cached here. Throwing InvalidOperationException
    /// when CanCallMealApi is false means no client call is made with incomplete configuration.
    /// </summary>
    private async Task<TrendyolGoOptions> ResolveActionableAsync(CancellationToken ct)
    {
        var options = await settingsService.GetTrendyolGoOptionsAsync(ct);
        if (!options.CanCallMealApi)
            throw new InvalidOperationException("Trendyol Go yapılandırması eksik olduğu için işlem yapılamadı.");
        return options;
    }

    /// <summary>
    /// Copies the root element out as a string. Callers must do this before their using block
    /// disposes the JsonDocument, because its elements cannot be used after disposal.
    /// </summary>
    private static string Raw(JsonDocument doc) => doc.RootElement.GetRawText();

    public async Task<string> GetClaimsRawAsync(long? startMs, long? endMs, int page, int size, CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        using var doc = await apiClient.GetClaimsAsync(options, startMs, endMs, page, size, ct);
        return Raw(doc);
    }

    public async Task<string> GetStoresRawAsync(CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        using var doc = await apiClient.GetStoresAsync(options, ct);
        return Raw(doc);
    }

    public async Task<string> GetDeliveryAreasRawAsync(string storeId, CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        using var doc = await apiClient.GetDeliveryAreasAsync(options, storeId, ct);
        return Raw(doc);
    }

    /// <summary>
    /// A blank or whitespace storeId falls back to the configured StoreId, and either value is
    /// trimmed. For example, " 42 " becomes "42", and "  " uses options.StoreId.
    /// GetDeliveryAreasRawAsync passes storeId without this fallback.
    /// </summary>
    public async Task<string> GetMenuRawAsync(string storeId, CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        var effective = string.IsNullOrWhiteSpace(storeId) ? options.StoreId.Trim() : storeId.Trim();
        using var doc = await apiClient.GetMenuAsync(options, effective, ct);
        return Raw(doc);
    }

    public async Task<string> GetReviewScoresRawAsync(CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        using var doc = await apiClient.GetReviewScoresAsync(options, ct);
        return Raw(doc);
    }

    public async Task<string> GetReviewCommentsRawAsync(int page, int size, CancellationToken ct)
    {
        var options = await ResolveActionableAsync(ct);
        using var doc = await apiClient.GetReviewCommentsAsync(options, page, size, ct);
        return Raw(doc);
    }

    /// <summary>
    /// The response document is disposed unread and only the fixed success message is returned. The
    /// client call receives the ct captured by the lambda, not one passed through RunAsync's
    /// delegate.
    /// </summary>
    public Task<MarketplaceActionResult> AcceptClaimAsync(string claimId, IReadOnlyList<string> claimItemIds, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.AcceptClaimAsync(options, claimId, claimItemIds, ct);
            return "İade kabul edildi.";
        }, ct);

    public Task<MarketplaceActionResult> RejectClaimAsync(string claimId, IReadOnlyList<string> claimItemIds, int reasonId, string note, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.RejectClaimAsync(options, claimId, claimItemIds, reasonId, note, ct);
            return "İade reddedildi.";
        }, ct);

    public Task<MarketplaceActionResult> SetStoreStatusAsync(string storeId, string status, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.UpdateStoreStatusAsync(options, storeId, status, ct);
            // The caller's status string is put into the success message as given.
            return $"Restoran durumu güncellendi: {status}.";
        }, ct);

    public Task<MarketplaceActionResult> SetAverageDeliveryTimeAsync(string storeId, int min, int max, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.UpdateAverageDeliveryTimeAsync(options, storeId, min, max, ct);
            return "Teslimat süresi güncellendi.";
        }, ct);

    public Task<MarketplaceActionResult> UpdateWorkingHoursAsync(string storeId, string workingHoursJson, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.UpdateWorkingHoursAsync(options, storeId, workingHoursJson, ct);
            return "Çalışma saatleri güncellendi.";
        }, ct);

    public Task<MarketplaceActionResult> UpdateDeliveryAreasAsync(string storeId, string areasJson, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.UpdateDeliveryAreasAsync(options, storeId, areasJson, ct);
            return "Teslimat bölgeleri güncellendi.";
        }, ct);

    public Task<MarketplaceActionResult> ReplyReviewAsync(string reviewId, string reply, CancellationToken ct)
        => RunAsync(async options =>
        {
            using var _ = await apiClient.ReplyReviewAsync(options, reviewId, reply, ct);
            return "Yoruma cevap gönderildi.";
        }, ct);

    /// <summary>
    /// Unlike RunAsync, success returns the raw response JSON. On failure, ResponseJson stays null
    /// and Message holds the exception text.
    /// </summary>
    public async Task<TrendyolGoTestOrderResult> CreateTestOrderAsync(string requestJson, CancellationToken ct)
    {
        try
        {
            var options = await ResolveActionableAsync(ct);
            using var doc = await apiClient.CreateTestOrderAsync(options, requestJson, ct);
            return new TrendyolGoTestOrderResult
            {
                Succeeded = true,
                Message = "Test siparişi oluşturuldu.",
                ResponseJson = Raw(doc)
            };
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Trendyol Go test siparişi başarısız.");
            return new TrendyolGoTestOrderResult { Succeeded = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Options are resolved inside the try, so missing configuration also becomes a Fail result.
    /// catch (Exception) also catches OperationCanceledException, so a cancelled ct produces a
    /// failed result instead of a thrown cancellation.
    /// </summary>
    private async Task<MarketplaceActionResult> RunAsync(
        Func<TrendyolGoOptions, Task<string>> action,
        CancellationToken ct)
    {
        try
        {
            var options = await ResolveActionableAsync(ct);
            var message = await action(options);
            return MarketplaceActionResult.Ok(message);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Trendyol Go yönetim aksiyonu başarısız.");
            return MarketplaceActionResult.Fail(ex.Message);
        }
    }
}

/// <summary>
/// Outcome of CreateTestOrderAsync. Its properties are init-only, so it cannot change once built.
/// </summary>
public sealed class TrendyolGoTestOrderResult
{
    public bool Succeeded { get; init; }
    public string? Message { get; init; }
    public string? ResponseJson { get; init; }
}
