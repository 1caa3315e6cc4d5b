/*
 * Keeps an in-memory, per-process record of operator sessions keyed by the client session id,
 * using ordinal comparison. Touch upserts a session on each request. The query methods treat a
 * session as online while it was seen within the last 45 seconds. Revocation marks entries rather
 * than deleting them, and Cleanup later drops stale or long-revoked entries.
 */
using System.Collections.Concurrent;

namespace RenmeVia.Services;

/// <summary>
/// An immutable snapshot; every change replaces the stored value through a `with` copy.
/// </summary>
public sealed record OperatorSessionSnapshot(
    string SessionId,
    string UserId,
    string Username,
    string Role,
    bool IsRoot,
    DateTime ConnectedAtUtc,
    DateTime LastSeenAtUtc,
    string? LastPath,
    string? RemoteAddress,
    bool IsRevoked,
    DateTime? RevokedAtUtc);

public sealed class OperatorSessionTracker
{
    public const string ClientSessionHeaderName = "X-Client-Session";

    /// <summary>
    /// Defines both "online" and how long a revoked entry is kept before Cleanup may remove it.
    /// </summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Entries idle longer than this are dropped even if never revoked.
    /// </summary>
    private static readonly TimeSpan RetentionWindow = TimeSpan.FromHours(8);

    private readonly ConcurrentDictionary<string, OperatorSessionSnapshot> _sessions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Revoked entries are removed by Cleanup once they are more than 45 seconds old. For example,
    /// a session revoked at 10:00:00 and cleaned at 10:00:50 is forgotten, so this then returns
    /// false.
    /// </summary>
    public bool IsRevoked(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        return _sessions.TryGetValue(sessionId, out var existing) && existing.IsRevoked;
    }

    public bool HasAnotherActiveSession(string userId, string? excludeSessionId = null)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        var now = DateTime.UtcNow;
        Cleanup(now);

        // With a null excludeSessionId, no session matches the exclusion, so every live session of
        // the user counts.
        return _sessions.Values.Any(session =>
            !session.IsRevoked &&
            now - session.LastSeenAtUtc <= OnlineWindow &&
            string.Equals(session.UserId, userId, StringComparison.Ordinal) &&
            !string.Equals(session.SessionId, excludeSessionId, StringComparison.Ordinal));
    }

    public void Touch(string? sessionId, string userId, string username, string role, bool isRoot, string? path, string? remoteAddress)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return;
        }

        var now = DateTime.UtcNow;
        // On update, ConnectedAtUtc is kept, while the revocation flag and time are cleared, so
        // touching a revoked id makes it active again.
        _sessions.AddOrUpdate(
            sessionId,
            _ => new OperatorSessionSnapshot(
                SessionId: sessionId,
                UserId: userId,
                Username: username,
                Role: role,
                IsRoot: isRoot,
                ConnectedAtUtc: now,
                LastSeenAtUtc: now,
                LastPath: path,
                RemoteAddress: remoteAddress,
                IsRevoked: false,
                RevokedAtUtc: null),
            (_, existing) => existing with
            {
                UserId = userId,
                Username = username,
                Role = role,
                IsRoot = isRoot,
                LastSeenAtUtc = now,
                LastPath = path,
                RemoteAddress = remoteAddress,
                IsRevoked = false,
                RevokedAtUtc = null
            });

        Cleanup(now);
    }

    public IReadOnlyList<OperatorSessionSnapshot> ListOnlineSessions()
    {
        var now = DateTime.UtcNow;
        Cleanup(now);

        // Sorted by username ignoring case, then most recently seen first within a user.
        return _sessions.Values
            .Where(session => !session.IsRevoked && now - session.LastSeenAtUtc <= OnlineWindow)
            .OrderBy(session => session.Username, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(session => session.LastSeenAtUtc)
            .ToList();
    }

    public void RevokeAllForUser(string userId, string? excludeSessionId = null)
    {
        var now = DateTime.UtcNow;
        foreach (var kvp in _sessions)
        {
            var session = kvp.Value;
            if (session.IsRevoked ||
                !string.Equals(session.UserId, userId, StringComparison.Ordinal) ||
                string.Equals(session.SessionId, excludeSessionId, StringComparison.Ordinal))
            {
                continue;
            }

            var revoked = session with { IsRevoked = true, RevokedAtUtc = now };
            // The value read is used as the comparand. If the entry changed concurrently, the
            // update is skipped and that session stays as it is. Unlike Revoke, there is no retry.
            _sessions.TryUpdate(kvp.Key, revoked, session);
        }
    }

    public bool Revoke(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }

        // Retries the compare-and-swap until it wins. It returns true when the entry is already
        // revoked, and false once the id is absent.
        while (_sessions.TryGetValue(sessionId, out var existing))
        {
            if (existing.IsRevoked)
            {
                return true;
            }

            var revoked = existing with { IsRevoked = true, RevokedAtUtc = DateTime.UtcNow };
            if (_sessions.TryUpdate(sessionId, revoked, existing))
            {
                return true;
            }
        }

        return false;
    }

    private void Cleanup(DateTime now)
    {
        foreach (var kvp in _sessions)
        {
            var snapshot = kvp.Value;
            var idle = now - snapshot.LastSeenAtUtc;
            // Sessions without a revocation time get zero, so only the idle check applies to them.
            var revokedAge = snapshot.RevokedAtUtc.HasValue ? now - snapshot.RevokedAtUtc.Value : TimeSpan.Zero;
            if (idle > RetentionWindow || (snapshot.IsRevoked && revokedAge > OnlineWindow))
            {
                _sessions.TryRemove(kvp.Key, out _);
            }
        }
    }
}
