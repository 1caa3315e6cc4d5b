/*
 * Keeps a local database and the SelfQR cloud service in step: a pull imports the remote export
 * snapshot into local tables inside one transaction, and a push reads local tables into one
 * payload and uploads it. Scheduled runs, manual runs, archive pushes and debounced
 * change-triggered pushes all funnel into ExecuteSyncCoreAsync while holding the single-slot
 * _gate, which first re-registers the local API address, then pulls, then pushes. Attempt and
 * success times, errors, the running flag and pending-push flags are written to the shared
 * SyncRuntimeState, which GetStatusSnapshot returns. Remote calls share one recovery path: a
 * rejected request may switch remote sync on and retry, then recover the same device key through
 * setup resolve and retry again, saving any device key the server returns.
 */
using System.Data.Common;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

public partial class CatalogSyncService
{
    private const string ProtectedDeviceKeyPrefix = "dpapi:";
    /// <summary>
    /// A remote table whose trimmed MasaNo equals this value, ignoring case, has its UUID added to
    /// kuryeMasaIds during a pull; orders on those tables then feed kuryeOrderIds.
    /// </summary>
    private const string KuryeMasaNo = "z-kurye";
    private readonly ILogger<CatalogSyncService> _logger;
    private readonly IOptionsMonitor<SelfQrMenuOptions> _options;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    private readonly MarketplaceIntegrationSettingsService _marketplaceIntegrationSettings;
    private readonly LocalDeviceInfoProvider _localDeviceInfoProvider;
    private readonly SyncRuntimeState _runtimeState;
    /// <summary>
    /// Data Protection keeps payloads apart by purpose string, so values protected here can only be
    /// unprotected by a protector built with the same purpose.
    /// </summary>
    private readonly IDataProtector _deviceKeyProtector;
    /// <summary>
    /// Allows one sync at a time. ExecuteSyncAsync and TryExecutePushAsync try it without waiting
    /// and back off when it is taken, while RunArchivePushAsync waits for it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards every read and swap of _pushDebounceCts, because SchedulePush and
    /// ClearPendingPushState can run at the same time from callers and from background tasks.
    /// </summary>
    private readonly object _pushDebounceLock = new();
    /// <summary>
    /// Belongs to the most recently scheduled push and is null when none is pending. A background
    /// task compares its own source against this by reference to learn whether a newer trigger has
    /// replaced it.
    /// </summary>
    private CancellationTokenSource? _pushDebounceCts;

    public CatalogSyncService(
        ILogger<CatalogSyncService> logger,
        IOptionsMonitor<SelfQrMenuOptions> options,
        SelfQrMenuClient selfQrMenuClient,
        MarketplaceIntegrationSettingsService marketplaceIntegrationSettings,
        LocalDeviceInfoProvider localDeviceInfoProvider,
        SyncRuntimeState runtimeState,
        IDataProtectionProvider dataProtectionProvider)
    {
        _logger = logger;
        _options = options;
        _selfQrMenuClient = selfQrMenuClient;
        _marketplaceIntegrationSettings = marketplaceIntegrationSettings;
        _localDeviceInfoProvider = localDeviceInfoProvider;
        _runtimeState = runtimeState;
        // The purpose string must stay unchanged, or device keys protected earlier can no longer
        // be unprotected.
        _deviceKeyProtector = dataProtectionProvider.CreateProtector("RenmeVia.CatalogSyncService.DeviceKey");
    }

    public SyncStatusSnapshot GetStatusSnapshot()
    {
        return _runtimeState.GetSnapshot();
    }

    public string? GetSelfQrDeviceKey()
    {
        return LoadDeviceKey();
    }

    public void SaveSelfQrDeviceKey(string? key)
    {
        // A null or blank key returns early, so it never overwrites the stored device key.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        SaveDeviceKey(key);
    }

    public async Task RunDueOperationsAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        // The status is refreshed before the configuration check, so the snapshot shows an
        // unconfigured state even though nothing runs.
        UpdateConfigurationStatus(options);
        if (!options.IsConfigured)
        {
            return;
        }

        var snapshot = _runtimeState.GetSnapshot();
        var now = DateTime.UtcNow;
        // Pull and push are due independently. Because PullCatalogAsync and PushLocalChangesAsync
        // stamp the attempt time before any remote call, a failed run also counts toward the
        // interval.
        var shouldPull = options.EnablePull && IsDue(snapshot.LastPullAttemptUtc, options.PullIntervalMinutes, now);
        var shouldPush = options.EnablePush && IsDue(snapshot.LastPushAttemptUtc, options.PushIntervalMinutes, now);

        if (!shouldPull && !shouldPush)
        {
            return;
        }

        // If another sync holds _gate, ExecuteSyncAsync returns without work and the next
        // scheduled call tries again.
        await ExecuteSyncAsync(shouldPull, shouldPush, cancellationToken);
    }

    public async Task RunSyncNowAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        UpdateConfigurationStatus(options);
        if (!options.IsConfigured)
        {
            // Unlike the scheduled entry point, a manual run reports missing configuration to the
            // caller instead of returning quietly.
            throw new InvalidOperationException("SelfQR entegrasyonu icin Host, Username ve Password alanlari doldurulmali.");
        }

        // Both flags may be false here. ExecuteSyncCoreAsync then still refreshes the local API
        // registration but neither pulls nor pushes.
        await ExecuteSyncAsync(options.EnablePull, options.EnablePush, cancellationToken);
    }

    public async Task RunArchivePushAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        UpdateConfigurationStatus(options);
        if (!options.IsConfigured || !options.EnablePush)
        {
            throw new InvalidOperationException("SelfQR push arşivi aktif değil.");
        }

        // A debounced push that is still pending is cancelled first, since this full push already
        // covers it.
        ClearPendingPushState(cancelScheduledTask: true);
        // This waits for the gate instead of giving up, so an archive push queues behind a running
        // sync and its exceptions reach the caller.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await ExecuteSyncCoreAsync(runPull: false, runPush: true, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RefreshLocalApiRegistrationAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        UpdateConfigurationStatus(options);
        if (!options.IsConfigured)
        {
            return;
        }

        // This takes no _gate and may run while a sync is in progress. Failures are only logged.
        await TrySyncLocalApiRegistrationAsync(options, cancellationToken);
    }

    // Veri değiştiğinde cloud'a push için tetikleyici.
    // Art arda gelen değişiklikleri toplamak için kısa bir süre bekler,
    // bu arada yeni tetik gelirse zamanı ileri taşır.
    public void TriggerPushSoon()
    {
        // If the window is three seconds, triggers at t=0 and t=2 give a single push at about t=5,
        // because the second call cancels the first timer.
        SchedulePush(PushDebounceWindow);
    }

    // Beklemeden push başlatır; çalışan başka bir sync varsa _gate sayesinde
    // yeniden zamanlanır.
    public void TriggerPushNow()
    {
        SchedulePush(TimeSpan.Zero);
    }

    private void SchedulePush(TimeSpan delay)
    {
        var options = _options.CurrentValue;
        // Pushing disabled or an incomplete configuration means no pending state is recorded and
        // no task is started.
        if (!options.IsConfigured || !options.EnablePush)
        {
            return;
        }

        var scheduledUtc = DateTime.UtcNow.Add(delay);
        CancellationTokenSource scheduledCts;
        CancellationToken token;
        lock (_pushDebounceLock)
        {
            // Cancelling the previous source ends its Task.Delay with TaskCanceledException, and
            // that older task exits without pushing.
            _pushDebounceCts?.Cancel();
            _pushDebounceCts?.Dispose();
            _pushDebounceCts = new CancellationTokenSource();
            scheduledCts = _pushDebounceCts;
            token = scheduledCts.Token;
        }

        // The pending flag and planned time are published before the task starts, so a status read
        // right after a trigger already shows them.
        _runtimeState.Update(current => current with
        {
            HasPendingPush = true,
            PendingPushScheduledUtc = scheduledUtc
        });

        _ = Task.Run(async () =>
        {
            try
            {
                // With a zero delay the token is never awaited, so a later trigger can no longer
                // stop this task. It can only make the ClearPendingPushState call below do
                // nothing.
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, token);
                }

                // Passing scheduledCts means the shared state is cleared only if no newer trigger
                // has replaced this source; otherwise the newer schedule keeps its pending flags.
                ClearPendingPushState(scheduledCts, cancelScheduledTask: false);
                // CancellationToken.None is used because the debounce token only governs the wait;
                // once the push starts it should not be cut off by a later trigger.
                if (!await TryExecutePushAsync(CancellationToken.None))
                {
                    // A false result means _gate was busy, not that the push failed, so the push
                    // is scheduled again after PushRetryWindow. Push errors fall to the catch
                    // below and are only logged.
                    SchedulePush(PushRetryWindow);
                }
            }
            catch (TaskCanceledException)
            {
                // Sonraki tetik bunun yerini aldı — sessizce çık.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "TriggerPushSoon push başarısız.");
            }
        });
    }

    private async Task<bool> TryExecutePushAsync(CancellationToken cancellationToken)
    {
        // A zero timeout makes this a single try: if a sync already holds the gate, the caller
        // gets false at once instead of waiting.
        var acquired = await _gate.WaitAsync(0, cancellationToken);
        if (!acquired)
        {
            return false;
        }

        try
        {
            await ExecuteSyncCoreAsync(runPull: false, runPush: true, cancellationToken: cancellationToken);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task TryBindBasketSessionAsync(string? alanAdi, string? basketId, string? sessionUuid, string? tableNo, string? orderId, CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.IsConfigured)
        {
            return;
        }

        var normalizedAlanAdi = alanAdi?.Trim();
        var normalizedBasketId = basketId?.Trim();
        var normalizedSessionUuid = sessionUuid?.Trim();
        var normalizedTableNo = tableNo?.Trim();
        var normalizedOrderId = orderId?.Trim();

        // All five values are required after trimming. If any is missing the bind is skipped
        // silently, because a partial binding has nothing to send.
        if (string.IsNullOrWhiteSpace(normalizedAlanAdi) ||
            string.IsNullOrWhiteSpace(normalizedBasketId) ||
            string.IsNullOrWhiteSpace(normalizedSessionUuid) ||
            string.IsNullOrWhiteSpace(normalizedTableNo) ||
            string.IsNullOrWhiteSpace(normalizedOrderId))
        {
            return;
        }

        var deviceKey = LoadDeviceKey();
        // Without a stored device key there is no identity to send, so the bind is skipped and
        // only a debug line is logged.
        if (deviceKey is null)
        {
            _logger.LogDebug("SelfQR basket session bind atlandi: device key bulunamadi.");
            return;
        }

        try
        {
            await _selfQrMenuClient.BindBasketSessionAsync(
                options,
                (normalizedAlanAdi!,
                normalizedBasketId!,
                normalizedSessionUuid!,
                normalizedTableNo!,
                normalizedOrderId!),
                deviceKey,
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Bind failures are logged and never thrown, so the caller's order flow carries on
            // when the cloud call fails.
            _logger.LogWarning(ex, "SelfQR basket session bind cloud tarafina yazilamadi. BasketId={BasketId}", normalizedBasketId);
        }
    }

    private async Task ExecuteSyncAsync(bool runPull, bool runPush, CancellationToken cancellationToken)
    {
        if (runPush)
        {
            // A run that includes a push drops any pending debounced push first. This happens
            // before the gate check, so it also happens when the run is then skipped because the
            // gate is busy.
            ClearPendingPushState(cancelScheduledTask: true);
        }

        // A zero timeout makes this a single try: a run that overlaps a sync already in progress
        // is dropped instead of queued.
        var acquired = await _gate.WaitAsync(0, cancellationToken);
        if (!acquired)
        {
            return;
        }

        try
        {
            await ExecuteSyncCoreAsync(runPull, runPush, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ExecuteSyncCoreAsync(bool runPull, bool runPush, CancellationToken cancellationToken)
    {
        try
        {
            // LastError is cleared at the start, so the status only shows an error from the
            // current run.
            _runtimeState.Update(current => current with
            {
                IsRunning = true,
                LastError = null
            });

            // The current options are read again here instead of being passed in, and registration
            // errors are swallowed, so a failure to publish the local API address never stops the
            // pull or push.
            await TrySyncLocalApiRegistrationAsync(_options.CurrentValue, cancellationToken);

            // The pull runs before the push, so the data that is pushed already includes the
            // remote changes just imported.
            if (runPull)
            {
                await PullCatalogAsync(cancellationToken);
            }

            if (runPush)
            {
                await PushLocalChangesAsync(cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _runtimeState.Update(current => current with
            {
                LastError = ex.Message
            });
            _logger.LogError(ex, "SelfQR senkronu başarısız oldu.");
            // The error is logged and recorded, then rethrown, so manual callers still see the
            // failure; the finally block clears IsRunning either way.
            throw;
        }
        finally
        {
            _runtimeState.Update(current => current with
            {
                IsRunning = false
            });
        }
    }

    private async Task TrySyncLocalApiRegistrationAsync(SelfQrMenuOptions options, CancellationToken cancellationToken)
    {
        if (!options.IsConfigured)
        {
            return;
        }

        try
        {
            // Any exception here is logged as a warning and the method returns normally, so
            // callers carry on.
            await _selfQrMenuClient.UpdateLocalApiAsync(options, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SelfQR lokal API adresi uzak ayarlara yazilamadi.");
        }
    }

    private void ClearPendingPushState(CancellationTokenSource? expectedSource = null, bool cancelScheduledTask = false)
    {
        CancellationTokenSource? toDispose = null;

        lock (_pushDebounceLock)
        {
            // A task that fired late, after a newer trigger replaced its source, must not clear or
            // dispose the newer source, so it returns with the pending flags unchanged.
            if (expectedSource is not null && !ReferenceEquals(_pushDebounceCts, expectedSource))
            {
                return;
            }

            toDispose = _pushDebounceCts;
            // The field is detached under the lock, but Cancel and Dispose run outside it, so no
            // other thread can reach the source while it is being disposed.
            _pushDebounceCts = null;
        }

        if (cancelScheduledTask)
        {
            try
            {
                // Cancel can race with the owning task disposing the same source, so any exception
                // from it is ignored.
                toDispose?.Cancel();
            }
            catch
            {
                // ignore cancellation races
            }
        }

        toDispose?.Dispose();

        // The pending flags are cleared even when no source was held, which also resets a stale
        // pending state.
        _runtimeState.Update(current => current with
        {
            HasPendingPush = false,
            PendingPushScheduledUtc = null
        });
    }

    private async Task PullCatalogAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;

        _runtimeState.Update(current => current with
        {
            LastPullAttemptUtc = DateTime.UtcNow,
            LastError = null
        });

        var remoteSnapshot = await ExportSnapshotWithAutoEnableAsync(options, cancellationToken);
        // The server's push timeout is stored straight on the runtime state as a property, not
        // through the snapshot Update path.
        _runtimeState.ServerPushTimeoutSeconds = remoteSnapshot.PushTimeoutSeconds;
        var importedAt = ParseRemoteTime(remoteSnapshot.OlusturulmaTarihi);

        // The retention boundary is computed once from local time, so every retention-aware upsert
        // in this pull uses the same window.
        var retentionBoundary = HistoricalDataRetentionPolicy.GetLocalWindowStart(DateTime.Now);

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);
        // All upserts share one transaction: if any step throws, the transaction is disposed
        // without a commit and rolled back, so the local tables are never left half imported.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // The order matters. Categories are upserted before products, products and categories are
        // marked deleted only after the snapshot rows have been written, and tables are loaded
        // before the orders that refer to them.
        await UpsertProgramAsync(connection, transaction, remoteSnapshot.Program, importedAt, cancellationToken);
        await UpsertAppLanguagesAsync(connection, transaction, remoteSnapshot.UiLanguages, importedAt, cancellationToken);
        await UpsertUiLabelsAsync(connection, transaction, remoteSnapshot.UiLabels, importedAt, cancellationToken);
        await UpsertCategoriesAsync(connection, transaction, remoteSnapshot.Kategoriler, importedAt, cancellationToken);
        await UpsertProductsAsync(connection, transaction, remoteSnapshot.Urunler, importedAt, ReadJsonDecimal(remoteSnapshot.Ayar, "varsayilan_kdv_oran", "Varsayilan_Kdv_Oran"), cancellationToken);
        await MarkDeletedProductsAsync(connection, transaction, remoteSnapshot, importedAt, cancellationToken);
        await MarkDeletedCategoriesAsync(connection, transaction, remoteSnapshot, importedAt, cancellationToken);
        await UpsertMasaMekanlarAsync(connection, transaction, remoteSnapshot.MasaMekanlar, importedAt, cancellationToken);
        await UpsertMasalarAsync(connection, transaction, remoteSnapshot.Masalar, importedAt, cancellationToken);
        await UpsertOptionGroupsAsync(connection, transaction, remoteSnapshot.UrunSecenekGruplari, importedAt, cancellationToken);
        await UpsertOptionsAsync(connection, transaction, remoteSnapshot.UrunSecenekleri, importedAt, cancellationToken);
        await UpsertYazicilarAsync(connection, transaction, remoteSnapshot.Yazicilar, importedAt, cancellationToken);
        await UpsertPoslarAsync(connection, transaction, remoteSnapshot.Poslar, importedAt, cancellationToken);
        await UpsertUrunYazicilarAsync(connection, transaction, remoteSnapshot.UrunYazicilar, importedAt, cancellationToken);
        await UpsertLocalKullanicilarAsync(connection, transaction, remoteSnapshot.LocalKullanicilar, importedAt, cancellationToken);
        await UpsertLocalKullaniciYetkilerAsync(connection, transaction, remoteSnapshot.LocalKullaniciYetkileri, importedAt, cancellationToken);
        await UpsertPrintSettingsAsync(connection, transaction, remoteSnapshot.PrintSettings, importedAt, cancellationToken);
        // The courier table set starts from what is already stored locally and is then extended
        // with remote tables in this snapshot. For example, a remote table with MasaNo " Z-KURYE "
        // matches after trimming and ignoring case.
        var kuryeMasaIds = await DatabaseHelper.LoadKuryeMasaUuidsAsync(connection, transaction, cancellationToken);
        foreach (var remoteMasa in remoteSnapshot.Masalar ?? new List<RemoteMasa>())
        {
            if (!string.Equals(remoteMasa.MasaNo?.Trim(), KuryeMasaNo, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var normalizedMasaUuid = NormalizeUuid(remoteMasa.MasaUuid);
            if (normalizedMasaUuid is not null)
            {
                kuryeMasaIds.Add(normalizedMasaUuid);
            }
        }

        var kuryeOrderIds = await DatabaseHelper.LoadKuryeOrderIdsAsync(connection, transaction, cancellationToken);
        // Only orders whose normalized table UUID is in kuryeMasaIds join kuryeOrderIds. Orders
        // with no table, or on any other table, are skipped.
        foreach (var remoteSiparis in remoteSnapshot.Siparisler ?? new List<RemoteSiparis>())
        {
            var masaUuid = NormalizeUuid(remoteSiparis.MasaUuid);
            if (masaUuid is null || !kuryeMasaIds.Contains(masaUuid))
            {
                continue;
            }

            var orderUuid = NormalizeUuid(remoteSiparis.SiparisUuid);
            if (orderUuid is not null)
            {
                kuryeOrderIds.Add(orderUuid);
            }
        }
        // Orders are upserted only after both courier sets are complete, because
        // UpsertSiparislerAsync and UpsertSiparisDetaylarAsync take them as input.
        await UpsertSiparislerAsync(connection, transaction, remoteSnapshot.Siparisler, importedAt, retentionBoundary, kuryeMasaIds, cancellationToken);

        await UpsertSiparisDetaylarAsync(connection, transaction, remoteSnapshot.SiparisDetaylar, importedAt, kuryeOrderIds, cancellationToken);
        await UpsertSiparisDetaySeceneklerAsync(connection, transaction, remoteSnapshot.SiparisDetaySecenekler, importedAt, cancellationToken);
        await UpsertSiparisDetayKapanislarAsync(connection, transaction, remoteSnapshot.SiparisDetayKapanislar, importedAt, retentionBoundary, cancellationToken);
        await UpsertSiparisOdemelerAsync(connection, transaction, remoteSnapshot.SiparisOdemeler, importedAt, retentionBoundary, cancellationToken);
        await UpsertSiparisOdemeDetaylarAsync(connection, transaction, remoteSnapshot.SiparisOdemeDetaylar, retentionBoundary, cancellationToken);
        await UpsertPavoSatislarAsync(connection, transaction, remoteSnapshot.PavoSatislar, retentionBoundary, cancellationToken);
        await UpsertPavoSatisDetaylarAsync(connection, transaction, remoteSnapshot.PavoSatisDetaylar, retentionBoundary, cancellationToken);
        await UpsertAdisyonFaturaMusterileriAsync(connection, transaction, remoteSnapshot.AdisyonFaturaMusterileri, cancellationToken);
        await UpsertAdisyonOdemelerAsync(connection, transaction, remoteSnapshot.AdisyonOdemeler, retentionBoundary, cancellationToken);

        // The commit comes before the marketplace settings sync, which runs outside the
        // transaction. If that sync throws, the imported data stays committed, but
        // LastPullSuccessUtc is not updated and the error propagates.
        await transaction.CommitAsync(cancellationToken);
        await _marketplaceIntegrationSettings.SyncFromRemoteSettingsAsync(remoteSnapshot.Ayar, cancellationToken);
        _runtimeState.Update(current => current with
        {
            LastPullSuccessUtc = DateTime.UtcNow,
            LastError = null
        });
        _logger.LogInformation("SelfQR export snapshot yerel veritabanına aktarıldı.");
    }

    private async Task PushLocalChangesAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;

        // RequiresPushRetry and both error fields are reset up front, so they describe only this
        // attempt.
        _runtimeState.Update(current => current with
        {
            LastPushAttemptUtc = DateTime.UtcNow,
            LastError = null,
            LastPushError = null,
            RequiresPushRetry = false
        });

        try
        {
            // Each table is read on the same open connection without a transaction, one query
            // after another.
            await using var connection = DatabaseHelper.GetConnection();
            await connection.OpenAsync(cancellationToken);
            var deviceInfo = _localDeviceInfoProvider.GetSnapshot();

            var program = await LoadProgramPayloadAsync(connection, cancellationToken);
            var kategoriler = await LoadKategorilerPayloadAsync(connection, cancellationToken);
            var urunler = await LoadUrunlerPayloadAsync(connection, cancellationToken);
            var masaMekanlar = await LoadMasaMekanPayloadAsync(connection, cancellationToken);
            var masalar = await LoadMasaPayloadAsync(connection, cancellationToken);
            var optionGroups = await LoadOptionGroupPayloadAsync(connection, cancellationToken);
            var optionRows = await LoadOptionPayloadAsync(connection, cancellationToken);
            var poslar = await LoadPosPayloadAsync(connection, cancellationToken);
            var yazicilar = await LoadYaziciPayloadAsync(connection, cancellationToken);
            var urunYazicilar = await LoadUrunYaziciPayloadAsync(connection, cancellationToken);
            var localKullanicilar = await LoadLocalKullaniciPayloadAsync(connection, cancellationToken);
            var localKullaniciYetkiler = await LoadLocalKullaniciYetkiPayloadAsync(connection, cancellationToken);
            var printSettings = await LoadPrintSettingsPayloadAsync(connection, cancellationToken);
            var siparisler = await LoadSiparisPayloadAsync(connection, cancellationToken);
            var siparisDetaylar = await LoadSiparisDetayPayloadAsync(connection, cancellationToken);
            var siparisDetaySecenekler = await LoadSiparisDetaySecenekPayloadAsync(connection, cancellationToken);
            var siparisDetayKapanislar = await LoadSiparisDetayKapanisPayloadAsync(connection, cancellationToken);
            var siparisOdemeler = await LoadSiparisOdemePayloadAsync(connection, cancellationToken);
            var siparisOdemeDetaylar = await LoadSiparisOdemeDetayPayloadAsync(connection, cancellationToken);
            var pavoSatislar = await LoadPavoSatisPayloadAsync(connection, cancellationToken);
            var pavoSatisDetaylar = await LoadPavoSatisDetayPayloadAsync(connection, cancellationToken);
            var adisyonFaturaMusteriler = await LoadAdisyonFaturaMusteriPayloadAsync(connection, cancellationToken);
            var adisyonOdemeler = await LoadAdisyonOdemePayloadAsync(connection, cancellationToken);
            // The extra raw mirror tables go into the payload together with the named tables.
            var additionalSnapshotTables = await LoadAdditionalRawMirrorSnapshotsAsync(connection, cancellationToken);

            // The property names of this anonymous object become the JSON field names the server
            // receives. Renaming a variable or property changes the wire format; options and the
            // two renamed lists are spelled out for that reason.
            var payload = new
            {
                SchemaVersion = 1,
                device = deviceInfo,
                program,
                kategoriler,
                urunler,
                masaMekanlar,
                masalar,
                optionGroups,
                options = optionRows,
                poslar,
                yazicilar,
                urunYazicilar,
                localKullanicilar,
                localKullaniciYetkileri = localKullaniciYetkiler,
                printSettings,
                siparisler,
                siparisDetaylar,
                siparisDetaySecenekler,
                siparisDetayKapanislar,
                siparisOdemeler,
                siparisOdemeDetaylar,
                pavoSatislar,
                pavoSatisDetaylar,
                adisyonFaturaMusterileri = adisyonFaturaMusteriler,
                adisyonOdemeler,
                additionalSnapshotTables
            };

            // The same payload object is sent again on each retry inside
            // PushSnapshotWithAutoEnableAsync, so local tables are read only once per push.
            await PushSnapshotWithAutoEnableAsync(options, payload, cancellationToken);
            _runtimeState.Update(current => current with
            {
                LastPushSuccessUtc = DateTime.UtcNow,
                LastError = null,
                LastPushError = null,
                RequiresPushRetry = false
            });
            _logger.LogInformation("Yerel masa ve secenek verileri SelfQR sunucusuna gonderildi.");
        }
        catch (Exception ex)
        {
            // A failed push is flagged for retry and its message kept separately from LastError,
            // which ExecuteSyncCoreAsync also sets when the exception reaches it.
            _runtimeState.Update(current => current with
            {
                LastPushError = ex.Message,
                RequiresPushRetry = true
            });
            throw;
        }
    }

    private void UpdateConfigurationStatus(SelfQrMenuOptions options)
    {
        _runtimeState.Update(current => current with
        {
            ExternalConfigured = options.IsConfigured,
            SourceHost = string.IsNullOrWhiteSpace(options.Host) ? null : options.Host
        });
    }

    private async Task<RemoteSnapshotData> ExportSnapshotWithAutoEnableAsync(SelfQrMenuOptions options, CancellationToken cancellationToken)
    {
        var deviceKey = LoadDeviceKey();

        try
        {
            // The first export uses the stored device key, which may be null. Whenever the server
            // returns a non-blank CihazKey, it replaces the stored key.
            var snapshot = await _selfQrMenuClient.ExportSnapshotAsync(options, deviceKey, cancellationToken);
            if (!string.IsNullOrWhiteSpace(snapshot?.CihazKey))
            {
                SaveDeviceKey(snapshot.CihazKey);
            }
            return snapshot;
        }
        catch (SelfQrMenuRequestException ex)
        {
            var activeException = ex;
            // When remote sync is switched off, it is switched on and the export is tried once
            // more with the same key. A failure of that retry becomes the exception that is judged
            // for key recovery.
            if (ShouldEnableRemoteSync(activeException))
            {
                _logger.LogInformation("SelfQR export istegi sync pasif oldugu icin reddedildi. Uzak entegrasyon otomatik olarak aktiflestiriliyor.");
                await _selfQrMenuClient.EnableSyncAsync(options, cancellationToken);

                try
                {
                    var snapshotAfterEnable = await _selfQrMenuClient.ExportSnapshotAsync(options, deviceKey, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(snapshotAfterEnable?.CihazKey))
                    {
                        SaveDeviceKey(snapshotAfterEnable.CihazKey);
                    }
                    return snapshotAfterEnable;
                }
                catch (SelfQrMenuRequestException retryEx)
                {
                    activeException = retryEx;
                }
            }

            // As a last resort the same device key is recovered through setup resolve. The third
            // export reloads the key, so it uses the recovered one, and errors from it or from
            // EnableSyncAsync propagate directly.
            if (ShouldRecoverSameDeviceKey(activeException) && await TryRecoverSameDeviceKeyAsync(options, cancellationToken))
            {
                var recoveredSnapshot = await _selfQrMenuClient.ExportSnapshotAsync(options, LoadDeviceKey(), cancellationToken);
                if (!string.IsNullOrWhiteSpace(recoveredSnapshot?.CihazKey))
                {
                    SaveDeviceKey(recoveredSnapshot.CihazKey);
                }

                return recoveredSnapshot;
            }

            // Capture and Throw rethrow the first or the retry exception with its original stack
            // trace kept.
            ExceptionDispatchInfo.Capture(activeException).Throw();
            // This line is never reached. It only lets every code path of a value-returning method
            // end in a return or a throw, as C# requires.
            throw;
        }
    }

    private async Task PushSnapshotWithAutoEnableAsync(SelfQrMenuOptions options, object payload, CancellationToken cancellationToken)
    {
        var deviceKey = LoadDeviceKey();

        try
        {
            // Mirrors the export path: push with the stored key, enable remote sync and retry,
            // then recover the key and retry. Any non-blank device key in a response is stored.
            var responseDeviceKey = await _selfQrMenuClient.PushSnapshotAsync(options, payload, deviceKey, cancellationToken);
            if (!string.IsNullOrWhiteSpace(responseDeviceKey))
            {
                SaveDeviceKey(responseDeviceKey);
            }
        }
        catch (SelfQrMenuRequestException ex)
        {
            var activeException = ex;
            if (ShouldEnableRemoteSync(activeException))
            {
                _logger.LogInformation("SelfQR push istegi sync pasif oldugu icin reddedildi. Uzak entegrasyon otomatik olarak aktiflestiriliyor.");
                await _selfQrMenuClient.EnableSyncAsync(options, cancellationToken);

                try
                {
                    var responseDeviceKey = await _selfQrMenuClient.PushSnapshotAsync(options, payload, deviceKey, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(responseDeviceKey))
                    {
                        SaveDeviceKey(responseDeviceKey);
                    }
                    return;
                }
                catch (SelfQrMenuRequestException retryEx)
                {
                    activeException = retryEx;
                }
            }

            // LoadDeviceKey is called again here instead of reusing deviceKey, so the retry
            // carries the key that recovery has just saved.
            if (ShouldRecoverSameDeviceKey(activeException) && await TryRecoverSameDeviceKeyAsync(options, cancellationToken))
            {
                var responseDeviceKey = await _selfQrMenuClient.PushSnapshotAsync(options, payload, LoadDeviceKey(), cancellationToken);
                if (!string.IsNullOrWhiteSpace(responseDeviceKey))
                {
                    SaveDeviceKey(responseDeviceKey);
                }
                return;
            }

            ExceptionDispatchInfo.Capture(activeException).Throw();
        }
    }

    private async Task<bool> TryRecoverSameDeviceKeyAsync(SelfQrMenuOptions options, CancellationToken cancellationToken)
    {
        try
        {
            var resolve = await _selfQrMenuClient.ResolveSetupInstallationAsync(options, LoadDeviceKey(), cancellationToken);
            // Recovery only goes ahead when the server's reason is exactly locked_to_same_device,
            // ignoring case; any other reason, or a null response, returns false.
            if (!string.Equals(resolve?.Reason, "locked_to_same_device", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var recoveredKey = NormalizeDeviceKey(resolve?.LockedMainKey);
            if (recoveredKey is null)
            {
                // A locked key that normalizes to null is not saved, so the stored key is not
                // overwritten with an unusable value.
                return false;
            }

            SaveDeviceKey(recoveredKey);
            _logger.LogInformation("SelfQR cihaz anahtari setup resolve uzerinden ayni cihaz olarak yenilendi.");
            return true;
        }
        catch (Exception ex)
        {
            // Any resolve failure is logged and turned into false, so the caller rethrows the
            // original request exception and not this one.
            _logger.LogWarning(ex, "SelfQR cihaz anahtari setup resolve ile yenilenemedi.");
            return false;
        }
    }

    /// <summary>
    /// The key file sits in the machine-wide application data folder, so all users and services on
    /// the same machine share it.
    /// </summary>
    private static string DeviceKeyFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenmeVia", "device_key.txt");
}
