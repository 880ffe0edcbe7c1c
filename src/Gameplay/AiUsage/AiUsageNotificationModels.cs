/*
 * Enums for auto-refresh timing, refresh and attempt outcomes, and how usage indicators look.
 */
namespace MisaDex.Gameplay.AiUsage;

/// <summary>
/// Each value's number equals the minutes in its name, and Off is 0.
/// </summary>
public enum AiUsageAutoRefreshInterval
{
    Off = 0,
    OneMinute = 1,
    TwoMinutes = 2,
    FiveMinutes = 5,
    FifteenMinutes = 15,
    ThirtyMinutes = 30,
}

public enum AiUsageRefreshOutcome
{
    Fresh,
    Stale,
    Unavailable,
    Error,
}

public enum AiUsageStrategyAttemptOutcome
{
    Succeeded,
    Unavailable,
    Failed,
}

public enum AiUsageIndicatorTone
{
    Neutral,
    Info,
    Success,
    Warning,
    Danger,
    ActionRequired,
}

public enum AiUsageIndicatorEffect
{
    None,
    ErrorBreathing,
    PermissionPulse,
}

public enum AiSlotMetric
{
    Quota,
    ShortQuota,
    WeeklyQuota,
    TodayTokens,
    TotalTokens,
    Status,
}

public enum AiUsageLightPresentation
{
    Value,
    Progress,
    ShortText,
    StatusOnly,
}
