using System.Globalization;

namespace MisaDex.Gameplay.AiUsage;

/// <summary>
/// Builds the three indicator slots (quota left, tokens today, data status) from the newest Codex
/// snapshot in a dataset.
/// </summary>
public static class AiUsageReceiverSummaryProjector
{
	private const string CodexProviderId = "codex";

	public static AiUsageReceiverSummary Project(AiUsageDataset dataset, DateTimeOffset now)
	{
		ArgumentNullException.ThrowIfNull(dataset);

		// When several Codex snapshots exist, the one with the latest FetchedAt wins. With no
		// Codex snapshot at all, every slot shows the offline state.
		var snapshot = dataset.Snapshots
			.Where(candidate => candidate.ProviderId == CodexProviderId)
			.OrderByDescending(candidate => candidate.FetchedAt)
			.FirstOrDefault();
		if (snapshot is null)
			return AiUsageReceiverSummary.Offline;

		return new AiUsageReceiverSummary(
			BuildQuotaSlot(snapshot),
			BuildTodayTokensSlot(snapshot, dataset.History, now),
			BuildDataStatusSlot(snapshot));
	}

	private static AiUsageIndicatorSlot BuildQuotaSlot(AiUsageSnapshot snapshot)
	{
		// Only windows with a positive limit and a non-negative used count are considered. The
		// window with the least remaining quota is shown. For example, 30 used of 40 gives (40 -
		// 30) / 40 * 100 = 25%. Usage above the limit clamps to 0%.
		var window = snapshot.RateWindows
			.Where(item => item.Limit is > 0 && item.Used is >= 0)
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
				"LEFT",
				"--",
				null,
				AiUsageIndicatorTone.Neutral,
				"Codex remaining quota is unknown.");
		}

		var displayed = decimal.Round(window.Percent, 0, MidpointRounding.AwayFromZero);
		// Tone uses the unrounded percent, so 25.4% displays as "25%" but gets Warning, not
		// Danger.
		var tone = window.Percent switch
		{
			<= 25 => AiUsageIndicatorTone.Danger,
			<= 50 => AiUsageIndicatorTone.Warning,
			_ => AiUsageIndicatorTone.Success,
		};
		return new AiUsageIndicatorSlot(
			"LEFT",
			$"{displayed.ToString("0", CultureInfo.InvariantCulture)}%",
			window.Percent,
			tone,
			$"Codex {window.Label} has {displayed.ToString("0", CultureInfo.InvariantCulture)} percent remaining.");
	}

	internal static AiUsageHistoryRecord? TodayRecord(
		AiUsageSnapshot snapshot,
		IReadOnlyList<AiUsageHistoryRecord> history,
		DateTimeOffset now,
		TimeZoneInfo? timeZone = null)
	{
		var zone = timeZone ?? TimeZoneInfo.Local;
		// "Today" is the calendar date of now in the given zone, or in local time when no zone is
		// given.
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
		var tokens = todayRecord?.Usage?.TotalTokens;
		if (tokens is null)
		{
			return new AiUsageIndicatorSlot(
				"TODAY",
				"--",
				null,
				AiUsageIndicatorTone.Neutral,
				"Codex token usage for today is unknown.");
		}

		return new AiUsageIndicatorSlot(
			"TODAY",
			FormatCompactCount(tokens.Value),
			null,
			AiUsageIndicatorTone.Info,
			$"Codex used {tokens.Value.ToString("N0", CultureInfo.InvariantCulture)} tokens today.");
	}

	private static AiUsageIndicatorSlot BuildDataStatusSlot(AiUsageSnapshot snapshot)
	{
		return snapshot.Freshness switch
		{
			AiUsageFreshness.Fresh => new AiUsageIndicatorSlot(
				"DATA",
				"LIVE",
				null,
				AiUsageIndicatorTone.Success,
				"Codex usage data is live."),
			AiUsageFreshness.Stale => new AiUsageIndicatorSlot(
				"DATA",
				"OLD",
				null,
				AiUsageIndicatorTone.Warning,
				"Codex usage data is restored or stale."),
			AiUsageFreshness.Error => new AiUsageIndicatorSlot(
				"DATA",
				"ERR",
				null,
				AiUsageIndicatorTone.Danger,
				"Codex usage data refresh failed.",
				AiUsageIndicatorEffect.ErrorBreathing),
			_ => new AiUsageIndicatorSlot(
				"DATA",
				"OFF",
				null,
				AiUsageIndicatorTone.Neutral,
				"Codex usage data is unavailable."),
		};
	}

	/// <summary>
	/// Values of 1,000 and above are scaled and keep at most one decimal, so 1,540,000 becomes
	/// "1.5M". Smaller and negative values are printed as plain digits.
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
