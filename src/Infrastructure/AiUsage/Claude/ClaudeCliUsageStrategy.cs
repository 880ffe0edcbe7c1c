/*
 * Adapts a Claude CLI usage reader to the usage-fetch strategy contract and reports its data as a
 * Pty source under the parser's strategy id. Each entry point first checks that the request is
 * non-null and names the "claude" provider exactly, using a case-sensitive ordinal comparison.
 * FetchAsync runs the full history fetch and keeps only its snapshot. FetchWithHistoryAsync reads
 * one capture and hands it to the parser with the request's account id and a clock reading taken
 * after the read completes.
 */
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal sealed class ClaudeCliUsageStrategy(
    IClaudeCliUsageReader reader,
    Func<DateTimeOffset> clock) : IAiUsageHistoryFetchStrategy
{
    private readonly IClaudeCliUsageReader _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    private readonly Func<DateTimeOffset> _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public string StrategyId => ClaudeCliUsageParser.StrategyId;
    public AiUsageSourceKind SourceKind => AiUsageSourceKind.Pty;

    public Task<AiUsageStrategyAvailability> CheckAvailabilityAsync(AiUsageFetchRequest request, CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(_reader.IsAvailable
            ? AiUsageStrategyAvailability.Available()
            : AiUsageStrategyAvailability.Unavailable("Claude Code CLI is unavailable."));
    }

    public async Task<AiUsageSnapshot> FetchAsync(
        AiUsageFetchRequest request,
        CancellationToken cancellationToken)
        => (await FetchWithHistoryAsync(request, cancellationToken).ConfigureAwait(false)).Snapshot;

    public async Task<AiUsageFetchResult> FetchWithHistoryAsync(
        AiUsageFetchRequest request,
        CancellationToken cancellationToken)
    {
        ValidateRequest(request);
        // CheckAvailabilityAsync reports an unavailable reader as an Unavailable result, but a
        // fetch against an unavailable reader throws instead.
        if (!_reader.IsAvailable) throw new ClaudeCliUnavailableException();
        var capture = await _reader.ReadAsync(cancellationToken)
            .ConfigureAwait(false);
        // Cancellation is checked again after the read, so a capture that arrives after
        // cancellation is not parsed.
        cancellationToken.ThrowIfCancellationRequested();
        return ClaudeCliUsageParser.Parse(capture, request.AccountId, _clock());
    }

    private static void ValidateRequest(AiUsageFetchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!string.Equals(request.ProviderId, "claude", StringComparison.Ordinal))
            throw new ArgumentException("Claude CLI usage strategy only accepts the claude provider.", nameof(request));
    }
}
