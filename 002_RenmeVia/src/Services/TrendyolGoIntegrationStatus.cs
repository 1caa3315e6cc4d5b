/*
 * Immutable snapshot of the meal integration's state: whether it is enabled and callable, the
 * identity it sends, the last pull's timestamps and error, the package modification cursor, and
 * stored and pending-import order counts.
 */
namespace RenmeVia.Services;

public sealed class TrendyolGoIntegrationStatus
{
    public bool Enabled { get; init; }
    public bool CanCallMealApi { get; init; }
    public string UserAgent { get; init; } = string.Empty;
    public string? SupplierId { get; init; }
    public string? StoreId { get; init; }
    public DateTime? LastAttemptAtUtc { get; init; }
    public DateTime? LastSuccessAtUtc { get; init; }
    public string? LastError { get; init; }
    public long? CursorPackageModificationMs { get; init; }
    public int LastPackageSummaryCount { get; init; }
    public int LastPackageDetailCount { get; init; }
    public int StoredOrderCount { get; init; }
    public int PendingLocalImportCount { get; init; }
}
