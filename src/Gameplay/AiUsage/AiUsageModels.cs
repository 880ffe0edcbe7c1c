/*
 * The contract for strategies that fetch AI usage, and the enums saying where data came from, what
 * is shown, and how complete and fresh it is.
 */
using System.Diagnostics.CodeAnalysis;

namespace MisaDex.Gameplay.AiUsage;

public interface IAiUsageFetchStrategy
{
    string StrategyId { get; }
    AiUsageSourceKind SourceKind { get; }
    /// <summary>
    /// Lets a caller test whether a strategy can run before calling FetchAsync.
    /// </summary>
    Task<AiUsageStrategyAvailability> CheckAvailabilityAsync(
        AiUsageFetchRequest request,
        CancellationToken cancellationToken);
    Task<AiUsageSnapshot> FetchAsync(AiUsageFetchRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// A strategy that can also return history alongside the snapshot.
/// </summary>
public interface IAiUsageHistoryFetchStrategy : IAiUsageFetchStrategy
{
    Task<AiUsageFetchResult> FetchWithHistoryAsync(
        AiUsageFetchRequest request,
        CancellationToken cancellationToken);
}

public enum AiUsageSourceKind
{
    OAuthApi,
    ApiKey,
    CliRpc,
    CliCommand,
    Pty,
    LocalService,
    LocalLog,
    WebSession,
    Fixture,
    LocalFile,
}

public enum AiUsageDisplayMetric
{
    Quota,
    Credits,
    Tokens,
    Spend,
    ServiceStatus,
}

/// <summary>
/// Each value is its own bit, so capabilities combine. For example, RateLimits | Credits is 3, and
/// None is 0.
/// </summary>
[Flags]
public enum AiUsageCapability
{
    None = 0,
    RateLimits = 1,
    Credits = 2,
    Usage = 4,
    Spend = 8,
    ServiceStatus = 16,
    MultipleAccounts = 32,
}

public enum AiUsageCoverage
{
    Measured,
    Estimated,
    Unpriced,
    Unmetered,
    Partial,
    Unknown,
}

public enum AiUsageFreshness
{
    Fresh,
    Stale,
    Unavailable,
    Error,
    Disabled,
}
