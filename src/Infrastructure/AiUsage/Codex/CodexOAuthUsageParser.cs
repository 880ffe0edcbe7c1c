/*
 * Turns a Codex OAuth usage JSON reply into an AiUsageFetchResult. Parse checks that the root is
 * an object and that any account id in the reply matches the expected upstream id. It then builds
 * rate windows from the primary rate_limit and from each additional_rate_limits entry, and adds
 * optional credits and a plan type. Each rate_limit can add up to two windows, primary and
 * secondary, and a window is kept only when its used_percent parses and lies in 0..100. The same
 * windows are also returned as history records stamped with the fetch time, and StableId
 * normalizes every id built here.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Codex;

internal static class CodexOAuthUsageParser
{
    internal const string StrategyId = "codex-oauth";

    /// <summary>
    /// Throws InvalidOperationException for a non-object root, a reply for another account, or no
    /// measurable data. Malformed JSON text makes JsonDocument.Parse throw before any check runs.
    /// </summary>
    internal static AiUsageFetchResult Parse(
        string json, string localAccountId, string expectedUpstreamAccountId, DateTimeOffset fetchedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedUpstreamAccountId);
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Codex OAuth returned an invalid usage payload.");
        }

        // The account check runs only when the reply has a non-blank account_id or, failing that,
        // accountId, so a reply with neither passes unchecked. The comparison is ordinal, so a
        // difference in case alone counts as a different account.
        if (TryGetString(root, "account_id", out var replyAccountId) ||
            TryGetString(root, "accountId", out replyAccountId))
        {
            if (!string.Equals(replyAccountId, expectedUpstreamAccountId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Codex OAuth returned usage for a different account.");
            }
        }

        var windows = ReadWindows(root);
        var credits = ReadCredits(root);
        var planType = TryGetString(root, "plan_type", out var plan) ? plan : null;
        var snapshot = new AiUsageSnapshot(
            "codex",
            new AiUsageAccount(localAccountId, "Codex account", null, planType),
            windows,
            credits,
            null,
            null,
            null,
            new AiUsageProvenance(StrategyId, AiUsageSourceKind.OAuthApi, "Codex OAuth usage"),
            AiUsageFreshness.Fresh,
            AiUsageCoverage.Partial,
            fetchedAt,
            fetchedAt);
        // AiUsageSnapshot.HasMeasuredValues decides this, and a reply that yields nothing
        // measurable fails here instead of returning an empty snapshot.
        if (!snapshot.HasMeasuredValues)
        {
            throw new InvalidOperationException("Codex OAuth returned no measurable usage data.");
        }

        // The batch holds no general history records, only one rate-window record per window. Each
        // id joins the strategy, the window id and the Unix seconds of fetchedAt, so window
        // "codex-primary-window" at second 1000 gives "codex-oauth-codex-primary-window-1000". Two
        // fetches in the same second produce equal ids.
        var history = new AiUsageHistoryBatch(
            Array.Empty<AiUsageHistoryRecord>(),
            windows.Select(window => new AiUsageRateWindowHistoryRecord(
                StableId($"{StrategyId}-{window.WindowId}-{fetchedAt.ToUnixTimeSeconds()}"),
                "codex",
                localAccountId,
                fetchedAt,
                window,
                AiUsageCoverage.Measured)).ToArray());
        return new AiUsageFetchResult(snapshot, history);
    }

    private static IReadOnlyList<AiUsageRateWindow> ReadWindows(JsonElement root)
    {
        // Windows keep a fixed order: the primary rate_limit's windows first, then the additional
        // entries in array order.
        var windows = new List<AiUsageRateWindow>();
        if (root.TryGetProperty("rate_limit", out var primaryRateLimit) &&
            primaryRateLimit.ValueKind == JsonValueKind.Object)
        {
            AppendRateLimit(windows, "codex", "Codex", primaryRateLimit);
        }
        if (root.TryGetProperty("additional_rate_limits", out var additional) &&
            additional.ValueKind == JsonValueKind.Array)
        {
            // The index is incremented before the skip check, so skipped entries still use up a
            // number. If the first entry is not an object, the next valid entry becomes
            // "additional-2-…".
            var index = 0;
            foreach (var item in additional.EnumerateArray())
            {
                index++;
                if (item.ValueKind != JsonValueKind.Object ||
                    item.TryGetProperty("rate_limit", out var rateLimit) is false ||
                    rateLimit.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                // The label falls back from limit_name to metered_feature to "Additional limit N".
                // For example, limit_name "GPT Pro" at index 1 gives the bucket id
                // "additional-1-gpt-pro".
                var label = TryGetString(item, "limit_name", out var limitName) ? limitName :
                    TryGetString(item, "metered_feature", out var feature) ? feature : $"Additional limit {index}";
                AppendRateLimit(windows, $"additional-{index}-{StableId(label)}", label, rateLimit);
            }
        }
        return windows;
    }

    private static void AppendRateLimit(
        ICollection<AiUsageRateWindow> windows, string bucketId, string label, JsonElement rateLimit)
    {
        AppendWindow(windows, bucketId, label, "primary_window", "Primary", rateLimit);
        AppendWindow(windows, bucketId, label, "secondary_window", "Secondary", rateLimit);
    }

    private static void AppendWindow(
        ICollection<AiUsageRateWindow> windows,
        string bucketId,
        string label,
        string propertyName,
        string windowLabel,
        JsonElement rateLimit)
    {
        // A window that is missing, is not an object, has an unparsable used_percent, or has a
        // used_percent outside 0..100 is skipped silently and raises no error.
        if (rateLimit.TryGetProperty(propertyName, out var window) is false ||
            window.ValueKind != JsonValueKind.Object ||
            TryGetDecimal(window, "used_percent", out var used) is false ||
            used is < 0m or > 100m)
        {
            return;
        }
        var limitWindowSeconds = TryGetInt64(window, "limit_window_seconds", out var seconds)
            ? seconds : (long?)null;
        // reset_at is read as Unix seconds, and a value outside DateTimeOffset's range becomes
        // null instead of throwing.
        var resetAt = TryGetInt64(window, "reset_at", out var epoch)
            ? TryUnixTime(epoch) : (DateTimeOffset?)null;
        // The id "codex-primary_window" becomes "codex-primary-window", and 18000 seconds gives
        // the label "Codex · Primary · 5h". The limit is fixed at 100 because values are percents.
        // The last argument is the window in minutes, set only for a whole number of minutes of at
        // least 60 seconds: 18000 gives 300, while 90 gives null.
        windows.Add(new AiUsageRateWindow(
            StableId($"{bucketId}-{propertyName}"),
            label + " · " + windowLabel + FormatDuration(limitWindowSeconds),
            used,
            100m,
            "percent-points",
            resetAt,
            null,
            limitWindowSeconds is >= 60 && limitWindowSeconds.Value % 60 == 0
                ? limitWindowSeconds.Value / 60 : null));
    }

    private static AiUsageCredits? ReadCredits(JsonElement root)
    {
        if (root.TryGetProperty("credits", out var credits) is false ||
            credits.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // A negative balance is treated as absent.
        var balance = TryGetDecimal(credits, "balance", out var parsed) && parsed >= 0m ? parsed : (decimal?)null;
        var hasCredits = TryGetBoolean(credits, "has_credits", out var available) ? available : (bool?)null;
        var unlimited = TryGetBoolean(credits, "unlimited", out var isUnlimited) ? isUnlimited : (bool?)null;
        // An object with none of the three fields returns null, so an empty credits object means
        // no credits at all.
        return balance is null && hasCredits is null && unlimited is null
            ? null : new AiUsageCredits(balance, "credits", hasCredits, unlimited);
    }

    private static string FormatDuration(long? seconds)
    {
        // Days are preferred over hours, and hours over seconds: 604800 gives " · 7d", 7200 gives
        // " · 2h", and 90 gives " · 90s". A null, zero or negative value gives no suffix.
        if (seconds is null or <= 0)
        {
            return string.Empty;
        }
        if (seconds % 86400 == 0)
        {
            return $" · {seconds / 86400}d";
        }
        if (seconds % 3600 == 0)
        {
            return $" · {seconds / 3600}h";
        }
        return $" · {seconds}s";
    }

    private static DateTimeOffset? TryUnixTime(long epochSeconds)
    {
        try
        {
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A whitespace-only string counts as missing, and a returned value is trimmed.
    /// </summary>
    private static bool TryGetString(JsonElement element, string name, out string value)
    {
        if (element.TryGetProperty(name, out var property) is true &&
            property.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(property.GetString()))
        {
            value = property.GetString()!.Trim();
            return true;
        }
        value = null!;
        return false;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, so "42.5"
    /// parses no matter what the machine's locale is.
    /// </summary>
    private static bool TryGetDecimal(JsonElement element, string name, out decimal value)
    {
        value = default;
        if (element.TryGetProperty(name, out var property) is false)
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out value))
        {
            return true;
        }
        return property.ValueKind == JsonValueKind.String &&
            decimal.TryParse(property.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in a long, so numeric strings and fractional numbers are
    /// rejected.
    /// </summary>
    private static bool TryGetInt64(JsonElement element, string name, out long value)
    {
        value = 0;
        return element.TryGetProperty(name, out var property) is true &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetInt64(out value);
    }

    /// <summary>
    /// Accepts only JSON true or false; a string such as "true" counts as missing.
    /// </summary>
    private static bool TryGetBoolean(JsonElement element, string name, out bool value)
    {
        value = false;
        if (element.TryGetProperty(name, out var property) is false)
        {
            return false;
        }
        if (property.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }
        return property.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Lowercases the value, maps every character that is not an ASCII letter or digit to a dash,
    /// trims edge dashes and collapses runs of dashes. For example, "GPT-5 Pro!" becomes
    /// "gpt-5-pro", and "***" ends up empty and so becomes "unknown".
    /// </summary>
    private static string StableId(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value.ToLowerInvariant())
        {
            builder.Append(char.IsAsciiLetterOrDigit(ch) ? ch : '-');
        }
        var stable = builder.ToString().Trim('-');
        // The loop is needed because a single Replace pass turns "----" into "--".
        while (stable.Contains("--", StringComparison.Ordinal))
        {
            stable = stable.Replace("--", "-", StringComparison.Ordinal);
        }
        return string.IsNullOrEmpty(stable) ? "unknown" : stable;
    }
}
