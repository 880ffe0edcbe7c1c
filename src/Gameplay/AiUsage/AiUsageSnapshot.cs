namespace MisaDex.Gameplay.AiUsage;

public static class AiUsageValidation
{
    /// <summary>
    /// Ids are joined with a newline into store keys, so blank ids and ids holding control
    /// characters are refused.
    /// </summary>
    public static string RequireStableId(string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(char.IsControl))
            throw new ArgumentException("AI usage ids must be non-blank single-line text.", paramName);
        return value;
    }
}

public sealed record AiUsageFetchRequest(string ProviderId, string AccountId);

public sealed record AiUsageStrategyAvailability(bool IsAvailable, string Reason)
{
    public static AiUsageStrategyAvailability Available() => new(true, "Available.");

    public static AiUsageStrategyAvailability Unavailable(string reason) => new(false, reason);
}

public sealed record AiProviderDescriptor(string ProviderId, IReadOnlyList<string> StrategyOrder);

public sealed record AiUsageAccount(
    string AccountId,
    string DisplayName,
    string? Email = null,
    string? PlanName = null);

public sealed record AiUsageProvenance(string StrategyId, AiUsageSourceKind SourceKind, string Description);

/// <summary>
/// Used and Limit share Unit, e.g. 11 of 100 "percent-points". WindowMinutes is the window's
/// length when the source gives one.
/// </summary>
public sealed record AiUsageRateWindow(
    string WindowId,
    string Label,
    decimal? Used,
    decimal? Limit,
    string Unit,
    DateTimeOffset? ResetsAt = null,
    decimal? Remaining = null,
    long? WindowMinutes = null);

public sealed record AiUsageCredits(decimal? Balance, string Unit, bool? HasCredits, bool? Unlimited);

public sealed record AiUsageTotals(
    long? InputTokens,
    long? OutputTokens,
    int RowCount,
    long? SessionCount,
    long? TotalTokens,
    long? CacheReadTokens,
    long? CacheCreationTokens);

/// <summary>
/// No source reports spend yet.
/// </summary>
public sealed record AiUsageSpend;

/// <summary>
/// One provider account's usage at ObservedAt. FetchedAt is when its values were measured and is
/// null when it holds none; a refresh re-stamps Freshness, RefreshedAt and Attempts only.
/// </summary>
public sealed record AiUsageSnapshot(
    string ProviderId,
    AiUsageAccount Account,
    IReadOnlyList<AiUsageRateWindow> RateWindows,
    AiUsageCredits? Credits = null,
    AiUsageTotals? Usage = null,
    AiUsageSpend? Spend = null,
    AiServiceHealth? ServiceHealth = null,
    AiUsageProvenance Provenance = null!,
    AiUsageFreshness Freshness = AiUsageFreshness.Fresh,
    AiUsageCoverage Coverage = AiUsageCoverage.Unknown,
    DateTimeOffset? SourceObservedAt = null,
    DateTimeOffset ObservedAt = default)
{
    public DateTimeOffset? RefreshedAt { get; init; }

    public IReadOnlyList<AiUsageStrategyAttempt> Attempts { get; init; } = [];

    public bool HasMeasuredValues => RateWindows is { Count: > 0 } || Credits is not null || Usage is not null;

    public DateTimeOffset? FetchedAt => HasMeasuredValues ? ObservedAt : null;

    public AiUsageSnapshot WithRefreshState(
        AiUsageFreshness freshness,
        AiUsageCoverage coverage,
        DateTimeOffset refreshedAt,
        IReadOnlyList<AiUsageStrategyAttempt> attempts) =>
        this with { Freshness = freshness, Coverage = coverage, RefreshedAt = refreshedAt, Attempts = attempts.ToArray() };

    public static AiUsageSnapshot WithoutMeasurements(
        string providerId,
        string accountId,
        AiUsageFreshness freshness,
        DateTimeOffset at,
        IReadOnlyList<AiUsageStrategyAttempt> attempts) =>
        new AiUsageSnapshot(providerId, new AiUsageAccount(accountId, accountId), [], Freshness: freshness, ObservedAt: at)
            .WithRefreshState(freshness, AiUsageCoverage.Unknown, at, attempts);
}

public sealed record AiUsageStrategyAttempt(
    string StrategyId,
    AiUsageSourceKind SourceKind,
    AiUsageStrategyAttemptOutcome Outcome,
    string Message,
    DateTimeOffset AttemptedAt);

public sealed record AiUsageFetchResult
{
    /// <summary>
    /// A missing history becomes an empty batch, so plain strategies pass history validation.
    /// </summary>
    public AiUsageFetchResult(AiUsageSnapshot snapshot, AiUsageHistoryBatch? history)
    {
        Snapshot = snapshot;
        History = history ?? AiUsageHistoryBatch.Empty;
    }

    public AiUsageSnapshot Snapshot { get; }

    public AiUsageHistoryBatch History { get; }
}

public sealed record AiUsageHistoryBatch(
    IReadOnlyList<AiUsageHistoryRecord> UsageRecords,
    IReadOnlyList<AiUsageRateWindowHistoryRecord> RateWindowRecords)
{
    public static AiUsageHistoryBatch Empty { get; } = new([], []);
}

/// <summary>
/// Token totals for one period starting at OccurredAt. IsPartial marks a period some of whose
/// rows could not be counted.
/// </summary>
public sealed record AiUsageHistoryRecord(
    string RecordId,
    string ProviderId,
    string AccountId,
    DateTimeOffset OccurredAt,
    AiUsageTotals? Usage,
    AiUsageSpend? Spend,
    AiUsageCoverage Coverage,
    bool IsPartial,
    AiUsageSourceKind? SourceType,
    string? StrategyId,
    AiUsageHistoryConflictPolicy ConflictPolicy);

public sealed record AiUsageRateWindowHistoryRecord(
    string RecordId,
    string ProviderId,
    string AccountId,
    DateTimeOffset ObservedAt,
    AiUsageRateWindow Window,
    AiUsageCoverage Coverage);

public sealed record AiUsageHistoryAppendResult(int Added, int Replaced, int Kept);

public sealed record AiUsageDataset(
    IReadOnlyList<AiUsageSnapshot> Snapshots,
    IReadOnlyList<AiUsageHistoryRecord> History);

/// <summary>
/// ProviderId names the provider whose logo the slot shows (null: Codex); IsStatus marks a
/// status text rather than a measurement.
/// </summary>
public sealed record AiUsageIndicatorSlot(
    string Label,
    string Value,
    decimal? ProgressPercent,
    AiUsageIndicatorTone Tone,
    string Description,
    AiUsageIndicatorEffect Effect = AiUsageIndicatorEffect.None)
{
    public string? ProviderId { get; init; }

    public bool IsStatus { get; init; }
}

public sealed record AiUsageReceiverSummary(
    AiUsageIndicatorSlot RemainingQuota,
    AiUsageIndicatorSlot TodayTokens,
    AiUsageIndicatorSlot DataStatus)
{
    /// <summary>
    /// Shown when nothing was measured: explicit unavailable values, never zero.
    /// </summary>
    public static AiUsageReceiverSummary Offline { get; } = new(
        new("LEFT", "--", null, AiUsageIndicatorTone.Neutral, "Codex remaining quota is unknown."),
        new("TODAY", "--", null, AiUsageIndicatorTone.Neutral, "Codex token usage for today is unknown."),
        new("DATA", "OFF", null, AiUsageIndicatorTone.Neutral, "Codex usage data is unavailable."));
}

/// <summary>
/// What a receiver source read; no source is wired yet.
/// </summary>
internal sealed record AiReceiverRead;
