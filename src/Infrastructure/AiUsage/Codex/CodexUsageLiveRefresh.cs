/*
 * Groups a refresh outcome, dataset, history append result and an optional warning.
 */
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Codex;

internal sealed record CodexUsageLiveRefresh(
    AiUsageRefreshOutcome Outcome,
    AiUsageDataset Dataset,
    AiUsageHistoryAppendResult HistoryAppend,
    string? Warning);
