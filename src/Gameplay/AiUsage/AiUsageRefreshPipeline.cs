/*
 * Refreshes one provider account by trying its fetch strategies in declared order. It keeps the
 * latest snapshot per provider and account in memory. The first strategy that passes availability
 * and validation produces a Fresh result. If none does, a previously measured snapshot is
 * recommitted as Stale; otherwise a measurement-free snapshot marked Error or Unavailable is
 * committed. A non-waiting semaphore allows one refresh at a time, while a separate lock guards
 * the snapshot map that TryGetCurrent reads.
 */
using System.Collections.ObjectModel;

namespace MisaDex.Gameplay.AiUsage;

public sealed record AiUsageRefreshResult
{
	public AiUsageRefreshResult(
		AiUsageRefreshOutcome outcome,
		AiUsageSnapshot snapshot,
		IReadOnlyList<AiUsageStrategyAttempt> attempts,
		AiUsageHistoryBatch? history = null)
	{
		if (!Enum.IsDefined(outcome))
			throw new ArgumentOutOfRangeException(nameof(outcome));

		Outcome = outcome;
		Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
		// Copies attempts into a new array, so later changes to the caller's list do not alter the
		// result. A null list becomes empty.
		Attempts = new ReadOnlyCollection<AiUsageStrategyAttempt>((attempts ?? Array.Empty<AiUsageStrategyAttempt>()).ToArray());
		// A missing history becomes an empty batch, so History is never null.
		History = history ?? new AiUsageHistoryBatch(
			Array.Empty<AiUsageHistoryRecord>(),
			Array.Empty<AiUsageRateWindowHistoryRecord>());
	}

	public AiUsageRefreshOutcome Outcome { get; }

	public AiUsageSnapshot Snapshot { get; }

	public IReadOnlyList<AiUsageStrategyAttempt> Attempts { get; }

	public AiUsageHistoryBatch History { get; }
}

public sealed class AiUsageRefreshPipeline : IDisposable
{
	private readonly IReadOnlyDictionary<string, IAiUsageFetchStrategy> _strategies;
	private readonly Func<DateTimeOffset> _clock;
	/// <summary>
	/// Keyed by BuildSnapshotKey. Each refresh replaces the entry for its provider and account.
	/// </summary>
	private readonly Dictionary<string, AiUsageSnapshot> _currentSnapshots = new(StringComparer.Ordinal);
	/// <summary>
	/// Has a count of one, so at most one RefreshAsync holds it.
	/// </summary>
	private readonly SemaphoreSlim _refreshGate = new(1, 1);
	/// <summary>
	/// Guards only _currentSnapshots, so reads through TryGetCurrent work while a refresh is
	/// running.
	/// </summary>
	private readonly object _snapshotGate = new();
	private bool _disposed;

	public AiUsageRefreshPipeline(
		IReadOnlyList<IAiUsageFetchStrategy> strategies,
		Func<DateTimeOffset>? clock = null,
		IReadOnlyList<AiUsageSnapshot>? initialSnapshots = null)
	{
		ArgumentNullException.ThrowIfNull(strategies);
		var strategyMap = new Dictionary<string, IAiUsageFetchStrategy>(StringComparer.Ordinal);
		foreach (var strategy in strategies)
		{
			ArgumentNullException.ThrowIfNull(strategy);
			// Ids are checked by RequireStableId and compared ordinally, so two strategies
			// differing only in case are both accepted.
			var strategyId = AiUsageValidation.RequireStableId(strategy.StrategyId, nameof(strategies));
			if (!Enum.IsDefined(strategy.SourceKind))
				throw new ArgumentOutOfRangeException(nameof(strategies));
			if (!strategyMap.TryAdd(strategyId, strategy))
				throw new ArgumentException($"Duplicate AI usage strategy: {strategyId}", nameof(strategies));
		}

		_strategies = new ReadOnlyDictionary<string, IAiUsageFetchStrategy>(strategyMap);
		_clock = clock ?? (() => DateTimeOffset.UtcNow);
		foreach (var snapshot in initialSnapshots ?? Array.Empty<AiUsageSnapshot>())
		{
			// Seeded snapshots need measured values and a fetch time, because they can later be
			// recommitted as the Stale fallback.
			if (snapshot is null || !snapshot.HasMeasuredValues || snapshot.FetchedAt is null)
				throw new ArgumentException("Initial AI usage snapshots must contain trusted measured values and a fetch time.", nameof(initialSnapshots));

			var snapshotKey = BuildSnapshotKey(snapshot.ProviderId, snapshot.Account.AccountId);
			if (!_currentSnapshots.TryAdd(snapshotKey, snapshot))
				throw new ArgumentException("Initial AI usage snapshots must be unique by provider and account.", nameof(initialSnapshots));
		}
	}

	public bool TryGetCurrent(string providerId, string accountId, out AiUsageSnapshot? snapshot)
	{
		ThrowIfDisposed();
		var key = BuildSnapshotKey(providerId, accountId);
		lock (_snapshotGate)
			return _currentSnapshots.TryGetValue(key, out snapshot);
	}

	public async Task<AiUsageRefreshResult> RefreshAsync(
		AiProviderDescriptor descriptor,
		string accountId,
		string? selectedStrategyId = null,
		CancellationToken cancellationToken = default)
	{
		ThrowIfDisposed();
		ArgumentNullException.ThrowIfNull(descriptor);
		accountId = AiUsageValidation.RequireStableId(accountId, nameof(accountId));
		// A timeout of zero means a second concurrent call fails immediately instead of queuing.
		if (!await _refreshGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
			throw new InvalidOperationException("An AI usage refresh is already running.");
		try
		{
			// Resolved before any strategy runs, so an undeclared or unregistered id throws
			// without recording attempts.
			var candidates = ResolveCandidates(descriptor, selectedStrategyId);
			var request = new AiUsageFetchRequest(descriptor.ProviderId, accountId);
			var attempts = new List<AiUsageStrategyAttempt>();
			var hadFailure = false;

			foreach (var strategy in candidates)
			{
				cancellationToken.ThrowIfCancellationRequested();
				AiUsageStrategyAvailability availability;
				try
				{
					availability = await strategy.CheckAvailabilityAsync(request, cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception exception)
				{
					hadFailure = true;
					attempts.Add(CreateAttempt(strategy, AiUsageStrategyAttemptOutcome.Failed, $"Availability check failed ({exception.GetType().Name})."));
					continue;
				}
				if (availability is null)
				{
					hadFailure = true;
					attempts.Add(CreateAttempt(strategy, AiUsageStrategyAttemptOutcome.Failed, "Availability check returned no result."));
					continue;
				}

				// An unavailable strategy is recorded but does not set hadFailure. This is what
				// separates an Unavailable outcome from an Error outcome.
				if (!availability.IsAvailable)
				{
					attempts.Add(CreateAttempt(strategy, AiUsageStrategyAttemptOutcome.Unavailable, availability.Reason));
					continue;
				}

				try
				{
					// Strategies that also implement the history interface return a snapshot and
					// history together. Others are wrapped with no history passed.
					var fetchResult = strategy is IAiUsageHistoryFetchStrategy historyStrategy
						? await historyStrategy.FetchWithHistoryAsync(request, cancellationToken).ConfigureAwait(false)
						: new AiUsageFetchResult(
							await strategy.FetchAsync(request, cancellationToken).ConfigureAwait(false),
							history: null);
					// Stops a cancelled refresh after fetching, before anything is committed.
					cancellationToken.ThrowIfCancellationRequested();
					var candidate = fetchResult.Snapshot;
					ValidateSnapshot(candidate, request, strategy);
					ValidateHistory(fetchResult.History, request);
					// The success attempt is added before WithRefreshState, so the committed
					// snapshot carries the full attempt list.
					attempts.Add(CreateAttempt(strategy, AiUsageStrategyAttemptOutcome.Succeeded, "Refresh succeeded."));
					// Marks the result Fresh, keeps the strategy's coverage and passes the
					// pipeline clock's time.
					var fresh = candidate.WithRefreshState(
						AiUsageFreshness.Fresh,
						candidate.Coverage,
						_clock(),
						attempts);
					Commit(fresh);
					return new AiUsageRefreshResult(
						AiUsageRefreshOutcome.Fresh,
						fresh,
						attempts,
						fetchResult.History);
				}
				catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					throw;
				}
				catch (Exception exception)
				{
					hadFailure = true;
					attempts.Add(CreateAttempt(strategy, AiUsageStrategyAttemptOutcome.Failed, $"Refresh failed ({exception.GetType().Name})."));
				}
			}

			var now = _clock();
			// Reached only when no strategy succeeded. A stored snapshot with measured values and
			// a fetch time is recommitted as Stale with this refresh's attempts.
			if (TryGetCurrent(descriptor.ProviderId, accountId, out var current) &&
				current is not null &&
				current.HasMeasuredValues)
			{
				if (current.FetchedAt is not null)
				{
					var stale = current.WithRefreshState(AiUsageFreshness.Stale, current.Coverage, now, attempts);
					Commit(stale);
					return new AiUsageRefreshResult(AiUsageRefreshOutcome.Stale, stale, attempts);
				}
			}

			// Error means at least one strategy threw or returned nothing. Unavailable means every
			// strategy reported itself unavailable, or none was declared.
			var freshness = hadFailure ? AiUsageFreshness.Error : AiUsageFreshness.Unavailable;
			var failureSnapshot = AiUsageSnapshot.WithoutMeasurements(
				descriptor.ProviderId,
				accountId,
				freshness,
				now,
				attempts);
			// Overwrites any stored snapshot for this provider and account.
			Commit(failureSnapshot);
			return new AiUsageRefreshResult(
				hadFailure ? AiUsageRefreshOutcome.Error : AiUsageRefreshOutcome.Unavailable,
				failureSnapshot,
				attempts);
		}
		finally
		{
			// Runs on success, failure and cancellation alike, so a thrown refresh does not block
			// later ones.
			_refreshGate.Release();
		}
	}

	/// <summary>
	/// Repeat calls do nothing. Later TryGetCurrent and RefreshAsync calls throw
	/// ObjectDisposedException.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
			return;
		_disposed = true;
		_refreshGate.Dispose();
	}

	/// <summary>
	/// A selected id must appear in the descriptor's StrategyOrder and be registered. Without a
	/// selection, every declared id is resolved in order. An empty order yields no candidates and
	/// ends in Stale or Unavailable.
	/// </summary>
	private IReadOnlyList<IAiUsageFetchStrategy> ResolveCandidates(AiProviderDescriptor descriptor, string? selectedStrategyId)
	{
		if (selectedStrategyId is not null)
		{
			selectedStrategyId = AiUsageValidation.RequireStableId(selectedStrategyId, nameof(selectedStrategyId));
			if (!descriptor.StrategyOrder.Contains(selectedStrategyId, StringComparer.Ordinal))
				throw new InvalidOperationException($"Provider {descriptor.ProviderId} does not declare strategy {selectedStrategyId}.");
			return new[] { RequireStrategy(selectedStrategyId) };
		}
		return descriptor.StrategyOrder.Select(RequireStrategy).ToArray();
	}

	private IAiUsageFetchStrategy RequireStrategy(string strategyId)
	{
		if (!_strategies.TryGetValue(strategyId, out var strategy))
			throw new InvalidOperationException("AI usage strategy is not registered: " + strategyId);
		return strategy;
	}

	private AiUsageStrategyAttempt CreateAttempt(
		IAiUsageFetchStrategy strategy,
		AiUsageStrategyAttemptOutcome outcome,
		string message)
	{
		// Each attempt is stamped with the clock at the moment it is recorded.
		return new AiUsageStrategyAttempt(strategy.StrategyId, strategy.SourceKind, outcome, message, _clock());
	}

	/// <summary>
	/// Accepts only a snapshot for the requested provider and account, whose provenance names this
	/// strategy and source kind, marked Fresh, with a fetch time and measured values. Any mismatch
	/// throws, and the caller records the attempt as Failed.
	/// </summary>
	private static void ValidateSnapshot(
		AiUsageSnapshot snapshot,
		AiUsageFetchRequest request,
		IAiUsageFetchStrategy strategy)
	{
		if (snapshot is null)
			throw new InvalidOperationException("Strategy returned no snapshot.");
		if (!string.Equals(snapshot.ProviderId, request.ProviderId, StringComparison.Ordinal) ||
			!string.Equals(snapshot.Account.AccountId, request.AccountId, StringComparison.Ordinal))
			throw new InvalidOperationException("Strategy returned a snapshot for a different provider or account.");
		if (snapshot.Provenance is null ||
			!string.Equals(snapshot.Provenance.StrategyId, strategy.StrategyId, StringComparison.Ordinal) ||
			snapshot.Provenance.SourceKind != strategy.SourceKind)
			throw new InvalidOperationException("Strategy returned a snapshot with mismatched provenance.");
		if (snapshot.Freshness != AiUsageFreshness.Fresh || snapshot.FetchedAt is null || !snapshot.HasMeasuredValues)
			throw new InvalidOperationException("Strategy returned a snapshot without fresh measured data.");
	}

	private static void ValidateHistory(AiUsageHistoryBatch? history, AiUsageFetchRequest request)
	{
		// Rejects a null batch, and any usage or rate-window record whose provider or account
		// differs from the request.
		if (history is null ||
			history.UsageRecords.Any(record =>
				record.ProviderId != request.ProviderId ||
				record.AccountId != request.AccountId) ||
			history.RateWindowRecords.Any(record =>
				record.ProviderId != request.ProviderId ||
				record.AccountId != request.AccountId))
		{
			throw new InvalidOperationException("Strategy returned history for a different provider or account.");
		}
	}

	private void Commit(AiUsageSnapshot snapshot)
	{
		var key = BuildSnapshotKey(snapshot.ProviderId, snapshot.Account.AccountId);
		lock (_snapshotGate)
			_currentSnapshots[key] = snapshot;
	}

	/// <summary>
	/// Joins the ids with a newline, so pairs such as ("ab","c") and ("a","bc") give different
	/// keys.
	/// </summary>
	private static string BuildSnapshotKey(string providerId, string accountId) =>
		AiUsageValidation.RequireStableId(providerId, nameof(providerId)) + "\n" +
		AiUsageValidation.RequireStableId(accountId, nameof(accountId));

	private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
