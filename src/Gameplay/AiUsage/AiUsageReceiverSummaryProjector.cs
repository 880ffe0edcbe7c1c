/*
 * Builds the three receiver indicator slots from a usage dataset. Each binding names a provider
 * and a metric. For that binding, each of the provider's snapshots is turned into a slot, and the
 * first slot with a known value wins. The quota, token, and status builders all return a "--"
 * value when data is missing, and that marker is how a slot is judged to be unknown. Token totals
 * are shortened by FormatCompactCount, and today's count comes from the history record picked by
 * TodayRecord.
 */
using System.Globalization;

namespace MisaDex.Gameplay.AiUsage;

/// <summary>
/// Builds the three indicator slots from a dataset, each showing its binding's metric of the bound
/// provider.
/// </summary>
public static class AiUsageReceiverSummaryProjector
{
	/// <summary>
	/// The window lengths that count as the short window (5h) and the weekly window (7d).
	/// </summary>
	private const long ShortWindowMinutes = 5 * 60;
	private const long WeeklyWindowMinutes = 7 * 24 * 60;

	public static AiUsageReceiverSummary Project(AiUsageDataset dataset, IReadOnlyList<AiSlotBinding> slots, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(dataset);

		// Every binding is built, but only the first three results are used, so fewer than three
		// bindings throws when indexing.
		var built = slots.Select(binding => ProjectSlot(dataset, binding, now)).ToArray();
		return new AiUsageReceiverSummary(built[0], built[1], built[2]);
	}

	private static AiUsageIndicatorSlot ProjectSlot(AiUsageDataset dataset, AiSlotBinding binding, DateTimeOffset now)
	{
		// The provider's snapshots are tried latest FetchedAt first and the first one holding the
		// metric is shown, as Claude's quota and its token totals come in separate snapshots. With
		// no snapshot (the provider is off or was never read), the slot shows its unknown value.
		var slots = dataset.Snapshots
			.Where(candidate => candidate.ProviderId == binding.ProviderId)
			.OrderByDescending(candidate => candidate.FetchedAt)
			.DefaultIfEmpty(AiUsageSnapshot.WithoutMeasurements(binding.ProviderId, binding.ProviderId, AiUsageFreshness.Unavailable, now, []))
			.Select(snapshot => binding.Metric switch
			{
				AiSlotMetric.ShortQuota => BuildQuotaSlot(snapshot, "5H", ShortWindowMinutes),
				AiSlotMetric.WeeklyQuota => BuildQuotaSlot(snapshot, "WEEK", WeeklyWindowMinutes),
				AiSlotMetric.TodayTokens => BuildTodayTokensSlot(snapshot, dataset.History, now),
				AiSlotMetric.TotalTokens => BuildTotalTokensSlot(snapshot),
				AiSlotMetric.Status => BuildDataStatusSlot(snapshot),
				_ => BuildQuotaSlot(snapshot, "LEFT", null),
			})
			.ToArray();
		// DefaultIfEmpty guarantees at least one entry, so slots[0] is safe. When no snapshot
		// yields a value, it is the latest snapshot's slot, or the placeholder's unknown slot.
		var slot = slots.FirstOrDefault(candidate => candidate.Value != "--") ?? slots[0];
		// ProviderId comes from the binding rather than the builders, and IsStatus marks status
		// slots for the receiver.
		return slot with { ProviderId = binding.ProviderId, IsStatus = binding.Metric == AiSlotMetric.Status };
	}

	/// <summary>
	/// Title-cases the provider id for messages, e.g. "codex" becomes "Codex".
	/// </summary>
	private static string Name(AiUsageSnapshot snapshot) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(snapshot.ProviderId);

	private static AiUsageIndicatorSlot BuildQuotaSlot(AiUsageSnapshot snapshot, string label, long? windowMinutes)
	{
		// Only windows with a positive limit and a non-negative used count, and of the given length
		// when one is given, are considered. The window with the least remaining quota is shown.
		// For example, 30 used of 40 gives (40 - 30) / 40 * 100 = 25%. Usage above the limit
		// clamps to 0%.
		var window = snapshot.RateWindows
			.Where(item => item.Limit is > 0 && item.Used is >= 0 && (windowMinutes is null || item.WindowMinutes == windowMinutes))
			.Select(item =>
			{
				var used = item.Used!.Value;
				var limit = item.Limit!.Value;
				var percent = Math.Clamp((limit - used) / limit * 100, 0m, 100m);
				return new { item.Label, Percent = percent };
			})
			.OrderBy(item => item.Percent)
			.FirstOrDefault();
		if (window is null)
		{
			return new AiUsageIndicatorSlot(
				label,
				"--",
				null,
				AiUsageIndicatorTone.Neutral,
				$"{Name(snapshot)} remaining quota is unknown.");
		}

		// Rounds halves away from zero, so 12.5 shows as "13%".
		var displayed = decimal.Round(window.Percent, 0, MidpointRounding.AwayFromZero);
		// Tone uses the unrounded percent, so 25.4 displays "25%" yet gets Warning. Exactly 25 or
		// 50 falls into the stricter tone.
		var tone = window.Percent switch
		{
			<= 25 => AiUsageIndicatorTone.Danger,
			<= 50 => AiUsageIndicatorTone.Warning,
			_ => AiUsageIndicatorTone.Success,
		};
		return new AiUsageIndicatorSlot(
			label,
			$"{displayed.ToString("0", CultureInfo.InvariantCulture)}%",
			window.Percent,
			tone,
			$"{Name(snapshot)} {window.Label} has {displayed.ToString("0", CultureInfo.InvariantCulture)} percent remaining.");
	}

	/// <summary>
	/// Picks the latest history record for the snapshot's provider and account that falls on
	/// today's date. Only records with no source kind or one of the four local kinds count. Record
	/// ids starting "claude-logs-" are dropped unless they start "claude-logs-local-". Daily and
	/// local-log ids are dated by their own stored offset. All other records are converted into the
	/// zone first. The zone defaults to the machine's local zone.
	/// </summary>
	internal static AiUsageHistoryRecord? TodayRecord(
		AiUsageSnapshot snapshot,
		IReadOnlyList<AiUsageHistoryRecord> history,
		DateTimeOffset now,
		TimeZoneInfo? timeZone = null)
	{
		var zone = timeZone ?? TimeZoneInfo.Local;
		// Today is the calendar date of now in the chosen zone, not in UTC.
		var today = TimeZoneInfo.ConvertTime(now, zone).Date;
		return history
			.Where(record =>
				record.ProviderId == snapshot.ProviderId &&
				record.AccountId == snapshot.Account.AccountId &&
				record.SourceType is (null or AiUsageSourceKind.CliRpc or AiUsageSourceKind.CliCommand or AiUsageSourceKind.Pty or AiUsageSourceKind.LocalLog) &&
				(!record.RecordId.StartsWith("claude-logs-", StringComparison.Ordinal) ||
					record.RecordId.StartsWith("claude-logs-local-", StringComparison.Ordinal)) &&
				((record.RecordId.StartsWith("codex-daily-", StringComparison.Ordinal) ||
					record.RecordId.StartsWith("claude-daily-", StringComparison.Ordinal) ||
					record.RecordId.StartsWith("claude-logs-local-", StringComparison.Ordinal)
					? record.OccurredAt.Date
					: TimeZoneInfo.ConvertTime(record.OccurredAt, zone).Date) == today))
			.OrderByDescending(record => record.OccurredAt)
			.FirstOrDefault();
	}

	private static AiUsageIndicatorSlot BuildTodayTokensSlot(
		AiUsageSnapshot snapshot,
		IReadOnlyList<AiUsageHistoryRecord> history,
		DateTimeOffset now)
	{
		var todayRecord = TodayRecord(snapshot, history, now);
		// A missing record and a record without usage totals both give the unknown slot.
		var tokens = todayRecord?.Usage?.TotalTokens;
		if (tokens is null)
		{
			return new AiUsageIndicatorSlot(
				"TODAY",
				"--",
				null,
				AiUsageIndicatorTone.Neutral,
				$"{Name(snapshot)} token usage for today is unknown.");
		}

		return new AiUsageIndicatorSlot(
			"TODAY",
			FormatCompactCount(tokens.Value),
			null,
			AiUsageIndicatorTone.Info,
			$"{Name(snapshot)} used {tokens.Value.ToString("N0", CultureInfo.InvariantCulture)} tokens today.");
	}

	private static AiUsageIndicatorSlot BuildTotalTokensSlot(AiUsageSnapshot snapshot)
	{
		// Reads the snapshot's own usage totals, unlike TODAY, which reads history.
		var tokens = snapshot.Usage?.TotalTokens;
		if (tokens is null)
		{
			return new AiUsageIndicatorSlot(
				"TOTAL",
				"--",
				null,
				AiUsageIndicatorTone.Neutral,
				$"{Name(snapshot)} total token usage is unknown.");
		}

		return new AiUsageIndicatorSlot(
			"TOTAL",
			FormatCompactCount(tokens.Value),
			null,
			AiUsageIndicatorTone.Info,
			$"{Name(snapshot)} used {tokens.Value.ToString("N0", CultureInfo.InvariantCulture)} tokens in total.");
	}

	private static AiUsageIndicatorSlot BuildDataStatusSlot(AiUsageSnapshot snapshot)
	{
		// Unavailable and any unlisted freshness both show OFF, which covers the placeholder
		// snapshot. Only Error adds the breathing effect.
		return snapshot.Freshness switch
		{
			AiUsageFreshness.Fresh => new AiUsageIndicatorSlot(
				"DATA",
				"LIVE",
				null,
				AiUsageIndicatorTone.Success,
				$"{Name(snapshot)} usage data is live."),
			AiUsageFreshness.Stale => new AiUsageIndicatorSlot(
				"DATA",
				"OLD",
				null,
				AiUsageIndicatorTone.Warning,
				$"{Name(snapshot)} usage data is restored or stale."),
			AiUsageFreshness.Error => new AiUsageIndicatorSlot(
				"DATA",
				"ERR",
				null,
				AiUsageIndicatorTone.Danger,
				$"{Name(snapshot)} usage data refresh failed.",
				AiUsageIndicatorEffect.ErrorBreathing),
			_ => new AiUsageIndicatorSlot(
				"DATA",
				"OFF",
				null,
				AiUsageIndicatorTone.Neutral,
				$"{Name(snapshot)} usage data is unavailable."),
		};
	}

	/// <summary>
	/// Uses the largest fitting unit with at most one decimal, e.g. 1_234_567 becomes "1.2M" and
	/// 999 stays "999". Values below 1000, negatives included, print in full.
	/// </summary>
	internal static string FormatCompactCount(long value)
	{
		if (value >= 1_000_000_000)
			return FormatScaled(value, 1_000_000_000m, "B");
		if (value >= 1_000_000)
			return FormatScaled(value, 1_000_000m, "M");
		if (value >= 1_000)
			return FormatScaled(value, 1_000m, "K");

		return value.ToString(CultureInfo.InvariantCulture);
	}

	private static string FormatScaled(long value, decimal divisor, string suffix)
	{
		return ((decimal)value / divisor).ToString("0.#", CultureInfo.InvariantCulture) + suffix;
	}
}
