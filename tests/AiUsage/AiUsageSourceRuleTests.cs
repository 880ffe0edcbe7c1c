/*
 * Checks two rules using hand-built fakes. AiUsageRefreshPipeline commits a strategy's snapshot as
 * Fresh even when it brings no history. ClaudeCliUsageClient raises the specific authentication or
 * compatibility exception for a captured screen, and still kills and disposes the session it
 * started.
 */
using MisaDex.Gameplay.AiUsage;
using MisaDex.Infrastructure.AiUsage.Claude;

namespace MisaDex.Tests.AiUsage;

public class AiUsageSourceRuleTests
{
    [Fact]
    public async Task APlainStrategyWithoutHistoryIsCommittedAsFresh()
    {
        using var pipeline = new AiUsageRefreshPipeline([new PlainStrategy()]);

        // The descriptor lists only the "plain" strategy id, which matches
        // PlainStrategy.StrategyId.
        var result = await pipeline.RefreshAsync(new AiProviderDescriptor("codex", ["plain"]), "acct");

        Assert.Equal(AiUsageRefreshOutcome.Fresh, result.Outcome);
        Assert.Empty(result.History.UsageRecords);
        // TryGetCurrent shows the result was committed for this provider and account, with a fetch
        // time set.
        Assert.True(pipeline.TryGetCurrent("codex", "acct", out var current) && current!.FetchedAt is not null);
    }

    [Theory]
    [InlineData("Settings: Usage\nNot authenticated · Run /login", typeof(ClaudeCliAuthenticationException))]
    [InlineData("Settings: Usage\nLoading usage…", typeof(ClaudeCliCompatibilityException))]
    public async Task TheCliClientLetsItsSpecificErrorsThrough(string screen, Type expected)
    {
        // ScreenSession returns the given text for every capture, so the client sees that screen
        // whatever command it sends.
        var session = new ScreenSession(screen);
        var client = new ClaudeCliUsageClient(new SessionFactory(session));

        var error = await Assert.ThrowsAnyAsync<ClaudeCliUsageException>(() => client.ReadAsync(CancellationToken.None));

        Assert.IsType(expected, error);
        // Both flags are set even though the read throws, so the client releases the session on
        // its error path.
        Assert.True(session.Killed && session.Disposed);
    }

    private sealed class PlainStrategy : IAiUsageFetchStrategy
    {
        public string StrategyId => "plain";
        public AiUsageSourceKind SourceKind => AiUsageSourceKind.Fixture;
        public Task<AiUsageStrategyAvailability> CheckAvailabilityAsync(AiUsageFetchRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(AiUsageStrategyAvailability.Available());
        public Task<AiUsageSnapshot> FetchAsync(AiUsageFetchRequest request, CancellationToken cancellationToken) =>
            Task.FromResult(new AiUsageSnapshot(request.ProviderId, new AiUsageAccount(request.AccountId, "Test"), [],
                new AiUsageCredits(3m, "credits", true, false),
                Provenance: new AiUsageProvenance(StrategyId, SourceKind, "test"), ObservedAt: DateTimeOffset.UtcNow));
    }

    private sealed class SessionFactory(IClaudeCliSession session) : IClaudeCliSessionFactory
    {
        public bool IsAvailable => true;
        public IClaudeCliSession Start() => session;
    }

    private sealed class ScreenSession(string screen) : IClaudeCliSession
    {
        public bool Killed, Disposed;
        /// <summary>
        /// HasExited follows Killed, so the session reports itself exited only after Kill.
        /// </summary>
        public bool HasExited => Killed;
        public Task<string> CaptureAsync(string command, CancellationToken cancellationToken) => Task.FromResult(screen);
        public Task RequestExitAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public void Kill() => Killed = true;
        public ValueTask DisposeAsync() { Disposed = true; return ValueTask.CompletedTask; }
    }
}
