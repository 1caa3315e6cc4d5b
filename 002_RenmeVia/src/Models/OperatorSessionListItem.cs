/*
 * Immutable record of one connected operator session: who it is, whether it is root or current,
 * connect and last-seen UTC times, and the remote address.
 */
using System;

namespace RenmeVia.Models
{
    public sealed record OperatorSessionListItem(
        string SessionId,
        string UserId,
        string Username,
        string Role,
        bool IsRoot,
        bool IsCurrent,
        DateTime ConnectedAtUtc,
        DateTime LastSeenAtUtc,
        string RemoteAddress);
}
