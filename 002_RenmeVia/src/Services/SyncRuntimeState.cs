/*
 * Keeps the sync status as one immutable record that is swapped under a single lock, so readers
 * never see a half-applied change. Callers read copies through GetSnapshot and change the status
 * only by passing a function to Update. ServerPushTimeoutSeconds uses the same lock.
 */
using Microsoft.Extensions.Options;

namespace RenmeVia.Services;

public sealed record SyncStatusSnapshot
{
    public bool ExternalConfigured { get; init; }
    public string SourceHost { get; init; } = string.Empty;
    public DateTime? LastPullAttemptUtc { get; init; }
    public DateTime? LastPullSuccessUtc { get; init; }
    public DateTime? LastPushAttemptUtc { get; init; }
    public DateTime? LastPushSuccessUtc { get; init; }
    public bool HasPendingPush { get; init; }
    public DateTime? PendingPushScheduledUtc { get; init; }
    public bool RequiresPushRetry { get; init; }
    public string LastPushError { get; init; } = string.Empty;
    public string LastError { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
}

public class SyncRuntimeState
{
    private readonly object _gate = new();
    private SyncStatusSnapshot _snapshot = new();
    private int? _serverPushTimeoutSeconds;

    public int? ServerPushTimeoutSeconds
    {
        get { lock (_gate) { return _serverPushTimeoutSeconds; } }
        set { lock (_gate) { _serverPushTimeoutSeconds = value; } }
    }

    public SyncStatusSnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot with { };
        }
    }

    /// <summary>
    /// The function runs inside the lock, so concurrent Update calls cannot overwrite each other's
    /// changes. Keep the function short.
    /// </summary>
    public void Update(Func<SyncStatusSnapshot, SyncStatusSnapshot> update)
    {
        lock (_gate)
        {
            _snapshot = update(_snapshot);
        }
    }
}
