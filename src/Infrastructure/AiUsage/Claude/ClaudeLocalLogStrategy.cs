using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Claude;

/// <summary>
/// Runs the local log reader as a refresh strategy, so its daily totals are validated and
/// committed like any other source. Without any log folder the source is unavailable.
/// </summary>
internal sealed class ClaudeLocalLogStrategy(ClaudeLocalLogReader reader, Func<DateTimeOffset> clock) : IAiUsageHistoryFetchStrategy
{
    public string StrategyId => ClaudeLocalLogReader.StrategyId;

    public AiUsageSourceKind SourceKind => AiUsageSourceKind.LocalLog;

    public Task<AiUsageStrategyAvailability> CheckAvailabilityAsync(AiUsageFetchRequest request, CancellationToken cancellationToken) =>
        Task.FromResult(reader.HasRoot
            ? AiUsageStrategyAvailability.Available()
            : AiUsageStrategyAvailability.Unavailable("No local Claude log folder was found."));

    public async Task<AiUsageSnapshot> FetchAsync(AiUsageFetchRequest request, CancellationToken cancellationToken) =>
        (await FetchWithHistoryAsync(request, cancellationToken).ConfigureAwait(false)).Snapshot;

    public Task<AiUsageFetchResult> FetchWithHistoryAsync(AiUsageFetchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.ProviderId != "claude")
            throw new ArgumentException("Claude local logs only serve the claude provider.", nameof(request));
        return reader.ReadAsync(request.AccountId, clock(), cancellationToken);
    }
}
