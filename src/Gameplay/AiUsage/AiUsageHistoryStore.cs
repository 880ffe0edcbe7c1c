namespace MisaDex.Gameplay.AiUsage;

public enum AiUsageHistoryConflictPolicy
{
    KeepExisting,
    ReplaceExisting,
}

public enum AiUsageHistoryRange
{
    Today,
    SevenDays,
    ThirtyDays,
    NinetyDays,
    Year,
    AllAvailable,
}

/// <summary>
/// Queries include fromInclusive and exclude toExclusive, so adjacent ranges share no record.
/// </summary>
public interface IAiUsageHistoryStore : IDisposable
{
    AiUsageHistoryAppendResult Append(AiUsageHistoryBatch batch);
    IReadOnlyList<AiUsageHistoryRecord> QueryUsage(
        string providerId,
        string accountId,
        DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive);
    IReadOnlyList<AiUsageRateWindowHistoryRecord> QueryRateWindows(
        string providerId,
        string accountId,
        DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive);
    /// <summary>
    /// Records exactly at the cutoff are kept.
    /// </summary>
    int PruneBefore(DateTimeOffset cutoffExclusive);
}
