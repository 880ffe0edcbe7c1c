/*
 * Turns the captured text of Claude Code's /usage terminal screen into a usage snapshot plus
 * per-window history records. Parse first runs ValidateUsageOutput, which throws a distinct
 * exception for sign-in, subscription-notice, still-loading and load-failure screens. It then
 * strips terminal escape sequences and control characters, keeps only the lines from the last
 * "settings … usage" header onward, and scans them for window labels, taking the first percentage
 * and reset text below each label. A current-session window is required and weekly windows are
 * optional. Matching mostly compares Normalize output, which keeps only lowercase ASCII letters
 * and digits, so spacing and punctuation on screen do not matter.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Claude;

/// <summary>
/// Parses Claude Code's interactive usage screen without treating a provider
/// notice as authoritative quota data.
///
/// <para>
/// The parser never interprets sign-in, plan-link, or usage-unavailable screens
/// as zero remaining quota. It requires the current-session measurement. Weekly
/// limits are optional because Claude omits one when no weekly cap is present.
/// </para>
/// </summary>
internal static class ClaudeCliUsageParser
{
    /// <summary>
    /// Recorded in the snapshot's provenance so consumers can tell which fetch strategy produced
    /// it.
    /// </summary>
    internal const string StrategyId = "claude-cli-usage";

    /// <summary>
    /// SplitLines throws once a capture exceeds this many lines, which bounds every scan in this
    /// class.
    /// </summary>
    private const int MaximumLines = 4096;
    private const int MaximumPlanLength = 48;

    /// <summary>
    /// Matches an ANSI control sequence: ESC and '[' followed by parameter bytes, intermediate
    /// bytes and one final byte, such as color and cursor-movement codes.
    /// </summary>
    private static readonly Regex CsiSequence = new(
        @"\x1B\[[0-?]*[ -/]*[@-~]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches an operating-system command sequence from ESC and ']' up to a BEL or ESC-backslash
    /// terminator.
    /// </summary>
    private static readonly Regex OscSequence = new(
        @"\x1B\][^\x07]*(?:\x07|\x1B\\)",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts one to three digits with an optional fraction before '%', so "999%" also matches;
    /// ReadUsedPercent rejects values outside 0–100 afterwards.
    /// </summary>
    private static readonly Regex PercentPattern = new(
        @"(?<value>[0-9]{1,3}(?:\.[0-9]+)?)\s*%",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures the text inside the parentheses after "current week", which TryClassifyLabel turns
    /// into a window id.
    /// </summary>
    private static readonly Regex WeeklyLabelPattern = new(
        @"current\s*week\s*\((?<model>[^)]+)\)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures from the word "reset" or "resets" to the end of the line; TryParseReset later
    /// strips that leading word.
    /// </summary>
    private static readonly Regex ResetPattern = new(
        @"\bresets?\b.*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// TryParseReset tries this list first, then the yearless list, then the time-only list; "tt"
    /// is AM/PM and "HH" is 24-hour time.
    /// </summary>
    private static readonly string[] ExplicitYearFormats =
    [
        "MMM d yyyy h:mmtt",
        "MMM d yyyy h:mm tt",
        "MMM d yyyy htt",
        "MMM d yyyy h tt",
        "MMM d yyyy HH:mm",
    ];
    private static readonly string[] YearlessFormats =
    [
        "MMM d h:mmtt",
        "MMM d h:mm tt",
        "MMM d htt",
        "MMM d h tt",
        "MMM d HH:mm",
    ];
    private static readonly string[] TimeOnlyFormats =
    [
        "h:mmtt",
        "h:mm tt",
        "htt",
        "h tt",
        "HH:mm",
    ];

    internal static AiUsageFetchResult Parse(
        ClaudeCliUsageCapture capture,
        string accountId,
        DateTimeOffset observedAt)
    {
        ArgumentNullException.ThrowIfNull(capture);
        accountId = AiUsageValidation.RequireStableId(accountId, nameof(accountId));
        // Validation runs on the raw capture so that sign-in, notice and failure screens throw
        // their specific exceptions before any window parsing is attempted.
        ValidateUsageOutput(capture.UsageText);

        var cleanUsage = Clean(capture.UsageText);
        var usagePanel = TrimToLatestUsagePanel(cleanUsage);
        var windows = ReadWindows(SplitLines(usagePanel), observedAt);
        // Weekly windows alone are not accepted; without the session measurement the screen is
        // treated as incompatible output.
        if (!windows.Any(window => window.WindowId == "five-hour"))
        {
            throw new ClaudeCliCompatibilityException(
                "Claude Code CLI output did not contain a measured current-session quota.");
        }

        // The separate status capture is searched for a plan name before the usage text.
        var plan = ReadPlan(Clean(capture.StatusText), cleanUsage);
        // The snapshot is marked Partial while each history record below is marked Measured.
        var snapshot = new AiUsageSnapshot(
            "claude",
            new AiUsageAccount(
                accountId,
                "Claude Code profile",
                PlanName: plan),
            windows,
            Provenance: new AiUsageProvenance(
                StrategyId,
                AiUsageSourceKind.Pty,
                "Claude Code CLI /usage"),
            Freshness: AiUsageFreshness.Fresh,
            Coverage: AiUsageCoverage.Partial,
            SourceObservedAt: capture.CapturedAt,
            ObservedAt: observedAt);

        // Ids combine window id and capture time in Unix seconds, for example
        // "claude-five-hour-<seconds>", so re-parsing the same capture yields the same ids.
        var historyRecords = windows.Select(window => new AiUsageRateWindowHistoryRecord(
            $"claude-{window.WindowId}-{capture.CapturedAt.ToUnixTimeSeconds()}",
            "claude",
            accountId,
            capture.CapturedAt,
            window,
            AiUsageCoverage.Measured)).ToArray();
        return new AiUsageFetchResult(
            snapshot,
            new AiUsageHistoryBatch(
                Array.Empty<AiUsageHistoryRecord>(),
                historyRecords));
    }

    /// <summary>
    /// Returns true for loading, failure and subscription-notice screens too, so true means the
    /// screen is usage-related, not that it holds measurements; unlike validation it checks the
    /// whole text rather than the latest panel.
    /// </summary>
    internal static bool LooksRelevant(string text)
    {
        var normalized = Normalize(Clean(text));
        return normalized.Contains("currentsession", StringComparison.Ordinal) ||
            normalized.Contains("currentweek", StringComparison.Ordinal) ||
            normalized.Contains("loadingusage", StringComparison.Ordinal) ||
            normalized.Contains("failedtoloadusagedata", StringComparison.Ordinal) ||
            IsSubscriptionNotice(normalized);
    }

    /// <summary>
    /// The checks run in order and the first match throws, so authentication problems win over a
    /// subscription notice, which wins over loading and load-failure states.
    /// </summary>
    internal static void ValidateUsageOutput(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw new ClaudeCliCompatibilityException("Claude Code CLI returned no usage output.");
        // The character limit comes from ClaudeCliUsageClient so the client and parser share one
        // bound.
        if (text.Length > ClaudeCliUsageClient.MaximumOutputCharacters)
        {
            throw new ClaudeCliCompatibilityException(
                "Claude Code CLI returned oversized terminal output.");
        }

        var cleanUsage = Clean(text);
        var usagePanel = TrimToLatestUsagePanel(cleanUsage);
        // Only the latest panel is inspected, so an error shown earlier in the same snapshot does
        // not fail a later successful redraw.
        var normalized = Normalize(usagePanel);
        if (ContainsAny(
            normalized,
            "tokenexpired",
            "authenticationerror",
            "notauthenticated",
            "notauthorized",
            "unauthorized",
            "invalidapikey",
            "runauthlogin",
            "runclaudelogin",
            "runlogin"))
        {
            throw new ClaudeCliAuthenticationException();
        }

        // A subscription notice is only treated as "quota unavailable" when no session or weekly
        // label appears alongside it.
        if (IsSubscriptionNotice(normalized) &&
            !normalized.Contains("currentsession", StringComparison.Ordinal) &&
            !normalized.Contains("currentweek", StringComparison.Ordinal))
        {
            throw new ClaudeCliQuotaUnavailableException();
        }

        // A loading marker is tolerated when a current-session label already has a percentage
        // within the panel.
        if (normalized.Contains("loadingusage", StringComparison.Ordinal) &&
            !HasSessionMeasurement(usagePanel))
        {
            throw new ClaudeCliCompatibilityException(
                "Claude Code CLI usage data is still loading.");
        }

        // The message is chosen by whether "ratelimit" appears anywhere in the normalized panel.
        if (normalized.Contains("failedtoloadusagedata", StringComparison.Ordinal))
        {
            throw new ClaudeCliUsageException(
                normalized.Contains("ratelimit", StringComparison.Ordinal)
                    ? "Claude Code CLI usage is temporarily rate limited."
                    : "Claude Code CLI could not load usage data.");
        }
    }

    /// <summary>
    /// Repeated window ids overwrite the earlier value but keep their first position in the order
    /// list, so the last measured occurrence wins; labels with no percentage nearby are skipped.
    /// </summary>
    private static IReadOnlyList<AiUsageRateWindow> ReadWindows(
        IReadOnlyList<string> lines,
        DateTimeOffset observedAt)
    {
        var order = new List<string>();
        var windows = new Dictionary<string, AiUsageRateWindow>(StringComparer.Ordinal);
        for (var index = 0; index < lines.Count; index++)
        {
            if (!TryClassifyLabel(lines[index], out var identity))
                continue;

            var measurement = FindMeasurement(lines, index, observedAt);
            if (measurement is null)
                continue;

            if (!windows.ContainsKey(identity.WindowId))
                order.Add(identity.WindowId);
            // Each window is expressed as used percent against a fixed limit of 100.
            windows[identity.WindowId] = new AiUsageRateWindow(
                identity.WindowId,
                identity.Label,
                measurement.Value.UsedPercent,
                100m,
                "percent-points",
                ResetsAt: measurement.Value.ResetsAt);
        }

        return order.Select(id => windows[id]).ToArray();
    }

    /// <summary>
    /// Scans the label line and up to 13 following lines, stopping early at the next label; returns
    /// null without a percentage, while the reset time stays optional.
    /// </summary>
    private static WindowMeasurement? FindMeasurement(
        IReadOnlyList<string> lines,
        int labelIndex,
        DateTimeOffset observedAt)
    {
        decimal? usedPercent = null;
        DateTimeOffset? resetsAt = null;
        var end = Math.Min(lines.Count, labelIndex + 14);
        for (var index = labelIndex; index < end; index++)
        {
            // Stopping at the next label keeps one window from taking another window's percentage
            // or reset line.
            if (index > labelIndex && TryClassifyLabel(lines[index], out _))
                break;

            // Claude can output subsequent panels in the same pseudo-terminal
            // snapshot, so the first percentage after a label is authoritative.
            usedPercent ??= ReadUsedPercent(lines[index]);
            // A reset line that fails to parse leaves resetsAt null, so a later reset line inside
            // the same range is still tried.
            if (resetsAt is null && TryReadResetText(lines[index], out var resetText))
                resetsAt = TryParseReset(resetText, observedAt);
        }

        return usedPercent is null
            ? null
            : new WindowMeasurement(usedPercent.Value, resetsAt);
    }

    /// <summary>
    /// A percentage only counts with a direction word: "30% used" gives 30 and "25% left" gives 75;
    /// "used" words are checked first, and a bare "40%" gives null.
    /// </summary>
    private static decimal? ReadUsedPercent(string line)
    {
        var match = PercentPattern.Match(line);
        if (!match.Success ||
            !decimal.TryParse(
                match.Groups["value"].Value,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value) ||
            value is < 0 or > 100)
        {
            return null;
        }

        var normalized = Normalize(line);
        if (ContainsAny(normalized, "used", "spent", "consumed"))
            return value;
        if (ContainsAny(normalized, "left", "remaining", "available"))
            return 100m - value;
        return null;
    }

    /// <summary>
    /// Session labels are checked before weekly ones; "opus", "sonnet" and "sonnet only" all map to
    /// the id weekly-sonnet while keeping their own label text.
    /// </summary>
    private static bool TryClassifyLabel(string line, out WindowIdentity identity)
    {
        if (Normalize(line).Contains("currentsession", StringComparison.Ordinal))
        {
            identity = new WindowIdentity("five-hour", "Current session");
            return true;
        }

        var weekly = WeeklyLabelPattern.Match(line);
        if (!weekly.Success)
        {
            identity = default;
            return false;
        }

        var modelName = CollapseWhitespace(weekly.Groups["model"].Value);
        var modelKey = Normalize(modelName);
        if (modelKey == "allmodels")
        {
            identity = new WindowIdentity("weekly-all-models", "Current week (all models)");
            return true;
        }
        if (modelKey is "opus" or "sonnet" or "sonnetonly")
        {
            identity = new WindowIdentity(
                "weekly-sonnet",
                $"Current week ({modelName})");
            return true;
        }

        // Any other model name becomes a slug, so "Model X 2" gives "weekly-model-x-2"; a name
        // with no ASCII letters or digits is not a label.
        var slug = Slug(modelName);
        if (slug.Length == 0)
        {
            identity = default;
            return false;
        }

        identity = new WindowIdentity($"weekly-{slug}", $"Current week ({modelName})");
        return true;
    }

    private static bool TryReadResetText(string line, out string? resetText)
    {
        var match = ResetPattern.Match(line);
        resetText = match.Success ? CollapseWhitespace(match.Value) : null;
        return resetText is not null;
    }

    /// <summary>
    /// Returns null rather than guessing when the text cannot be parsed or names an unknown zone;
    /// without a trailing "(zone)" the machine's local zone is used.
    /// </summary>
    private static DateTimeOffset? TryParseReset(
        string resetText,
        DateTimeOffset observedAt)
    {
        var value = Regex.Replace(
            resetText,
            @"^resets?:?\s*",
            string.Empty,
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase).Trim();
        var timeZone = TimeZoneInfo.Local;
        var trailingZone = Regex.Match(value, @"\((?<zone>[^)]+)\)\s*$");
        if (trailingZone.Success)
        {
            try
            {
                // The parenthesised text must be a system time-zone id as the host platform knows
                // it.
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    trailingZone.Groups["zone"].Value.Trim());
            }
            catch (Exception exception) when (
                exception is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                return null;
            }
            value = value[..trailingZone.Index].Trim();
        }

        // Drops the word "at" and turns commas into spaces, so "3:30pm" and "at 3:30pm," both
        // reduce to "3:30pm" before exact parsing.
        value = Regex.Replace(value, @"\s+at\s+", " ", RegexOptions.IgnoreCase);
        value = CollapseWhitespace(value.Replace(",", " ", StringComparison.Ordinal));
        // Comparisons below use wall-clock time in the reset's zone, not in UTC.
        var observedLocal = TimeZoneInfo.ConvertTime(observedAt, timeZone);

        if (TryParseExact(value, ExplicitYearFormats, out var explicitValue))
            return AtZone(explicitValue, timeZone);

        // A yearless value is placed in the observed year and moved to next year if that moment
        // has already passed.
        if (TryParseExact(value, YearlessFormats, out var yearlessValue))
        {
            var candidate = new DateTime(
                observedLocal.Year,
                yearlessValue.Month,
                yearlessValue.Day,
                yearlessValue.Hour,
                yearlessValue.Minute,
                second: 0,
                DateTimeKind.Unspecified);
            if (candidate < observedLocal.DateTime)
                candidate = candidate.AddYears(1);
            return AtZone(candidate, timeZone);
        }

        // A time-only value means today, or tomorrow if already past: observed at 22:00, "3am"
        // resolves to 03:00 on the next day; a time equal to now is not moved.
        if (TryParseExact(value, TimeOnlyFormats, out var timeValue))
        {
            var candidate = new DateTime(
                observedLocal.Year,
                observedLocal.Month,
                observedLocal.Day,
                timeValue.Hour,
                timeValue.Minute,
                second: 0,
                DateTimeKind.Unspecified);
            if (candidate < observedLocal.DateTime)
                candidate = candidate.AddDays(1);
            return AtZone(candidate, timeZone);
        }
        return null;
    }

    /// <summary>
    /// Returns null for a wall-clock time skipped by a daylight-saving jump; for a repeated hour it
    /// uses the smaller offset, which is the later of the two instants.
    /// </summary>
    private static DateTimeOffset? AtZone(DateTime value, TimeZoneInfo timeZone)
    {
        var unspecified = DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
        if (timeZone.IsInvalidTime(unspecified))
            return null;
        var offset = timeZone.IsAmbiguousTime(unspecified)
            ? timeZone.GetAmbiguousTimeOffsets(unspecified).Min()
            : timeZone.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified, offset);
    }

    /// <summary>
    /// Invariant culture means month abbreviations and AM/PM designators are matched in English.
    /// </summary>
    private static bool TryParseExact(
        string value,
        IReadOnlyList<string> formats,
        out DateTime result) =>
        DateTime.TryParseExact(
            value,
            formats.ToArray(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out result);

    /// <summary>
    /// Within each source, every line is tried for "Login method: …" and then for a "Claude
    /// &lt;tier&gt;" mention; the first candidate that passes sanitizing wins.
    /// </summary>
    private static string? ReadPlan(string statusText, string usageText)
    {
        foreach (var source in new[] { statusText, usageText })
        {
            foreach (var line in SplitLines(source))
            {
                var loginMethod = Regex.Match(
                    line,
                    @"login\s*method\s*:\s*(?<plan>.+)$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (loginMethod.Success && TrySanitizePlan(loginMethod.Groups["plan"].Value, out var plan))
                    return plan;

                var claudePlan = Regex.Match(
                    line,
                    @"\bClaude\s+(?<plan>Max(?:\s+\d+x)?|Pro|Team|Enterprise|Education)\b",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (claudePlan.Success && TrySanitizePlan(
                    "Claude " + claudePlan.Groups["plan"].Value,
                    out var sanitizedPlan))
                {
                    return sanitizedPlan;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Trims spaces, dots, dashes and underscores, then rejects empty or over-long values, values
    /// with '@', and any character other than ASCII letters, digits, space, '-', '.' and '_'.
    /// </summary>
    private static bool TrySanitizePlan(string value, out string? plan)
    {
        var candidate = CollapseWhitespace(value).Trim(' ', '.', '-', '_');
        if (candidate.Length == 0 || candidate.Length > MaximumPlanLength ||
            candidate.Contains('@', StringComparison.Ordinal) ||
            candidate.Any(character =>
                !(char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '.' or '_')))
        {
            plan = null;
            return false;
        }
        plan = candidate;
        return true;
    }

    /// <summary>
    /// Searches upward for the last line containing both "settings" and "usage" after normalization
    /// and returns from there to the end; without one the whole text is returned.
    /// </summary>
    private static string TrimToLatestUsagePanel(string text)
    {
        var lines = SplitLines(text);
        for (var index = lines.Count - 1; index >= 0; index--)
        {
            var normalized = Normalize(lines[index]);
            if (normalized.Contains("settings", StringComparison.Ordinal) &&
                normalized.Contains("usage", StringComparison.Ordinal))
            {
                return string.Join('\n', lines.Skip(index));
            }
        }
        return text;
    }

    /// <summary>
    /// The current time is passed only because FindMeasurement needs an observation time; only the
    /// presence of a percentage matters here.
    /// </summary>
    private static bool HasSessionMeasurement(string text)
    {
        var lines = SplitLines(text);
        for (var index = 0; index < lines.Count; index++)
        {
            if (Normalize(lines[index]).Contains("currentsession", StringComparison.Ordinal) &&
                FindMeasurement(lines, index, DateTimeOffset.UtcNow) is not null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// CRLF and lone CR are both turned into newline before splitting, so line indexes match across
    /// terminal styles.
    /// </summary>
    private static IReadOnlyList<string> SplitLines(string text)
    {
        var lines = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');
        if (lines.Length > MaximumLines)
        {
            throw new ClaudeCliCompatibilityException(
                "Claude Code CLI returned too many terminal lines.");
        }
        return lines;
    }

    /// <summary>
    /// Removes escape sequences first, then drops every remaining control character except tab,
    /// newline and carriage return.
    /// </summary>
    private static string Clean(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var withoutEscapes = OscSequence.Replace(text, string.Empty);
        withoutEscapes = CsiSequence.Replace(withoutEscapes, string.Empty);
        var builder = new StringBuilder(withoutEscapes.Length);
        foreach (var character in withoutEscapes)
        {
            if (!char.IsControl(character) || character is '\t' or '\n' or '\r')
                builder.Append(character);
        }
        return builder.ToString();
    }

    /// <summary>
    /// "Failed to load usage data" becomes "failedtoloadusagedata"; non-ASCII letters are dropped
    /// entirely.
    /// </summary>
    private static string Normalize(string text) =>
        new((text ?? string.Empty)
            .ToLowerInvariant()
            .Where(char.IsAsciiLetterOrDigit)
            .ToArray());

    private static string CollapseWhitespace(string value) =>
        Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();

    /// <summary>
    /// Runs of non-alphanumeric characters become one hyphen, none is added before the first letter
    /// or digit, and trailing hyphens are trimmed.
    /// </summary>
    private static string Slug(string value)
    {
        var builder = new StringBuilder();
        var previousSeparator = false;
        foreach (var character in value.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                builder.Append(character);
                previousSeparator = false;
            }
            else if (!previousSeparator && builder.Length > 0)
            {
                builder.Append('-');
                previousSeparator = true;
            }
        }
        return builder.ToString().Trim('-');
    }

    private static bool ContainsAny(string text, params string[] values) =>
        values.Any(value => text.Contains(value, StringComparison.Ordinal));

    /// <summary>
    /// Both phrases must appear, so either one alone is not treated as a notice.
    /// </summary>
    private static bool IsSubscriptionNotice(string normalized) =>
        normalized.Contains("currentlyusingyoursubscription", StringComparison.Ordinal) &&
        normalized.Contains("claudecodeusage", StringComparison.Ordinal);

    /// <summary>
    /// Pairs the stable window id used for merging and history ids with the label shown to users.
    /// </summary>
    private readonly record struct WindowIdentity(string WindowId, string Label);

    private readonly record struct WindowMeasurement(
        decimal UsedPercent,
        DateTimeOffset? ResetsAt);
}
