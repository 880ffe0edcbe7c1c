/*
 * Builds a Claude token-usage snapshot and a per-day history by scanning local JSONL session logs
 * under a set of root folders. ReadAsync walks each root depth-first with an explicit stack and
 * reads *.jsonl files only inside "projects" log folders. ParseRow and Count turn each assistant
 * line that carries usage counts into a LogRow, and only one row is kept per dedupe key. Folder,
 * file, byte, line and row limits and a 15-second deadline bound the scan; hitting a limit or an
 * unreadable item marks the result partial instead of failing it. Totals sums the complete rows
 * for the whole snapshot and for each local calendar day.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal sealed class ClaudeLocalLogReader(params string[] roots)
{
    internal const string StrategyId = "claude-local-logs";
    private readonly string[] _roots = roots;

    /// <summary>
    /// True if at least one root exists, even when it holds no logs.
    /// </summary>
    internal bool HasRoot => _roots.Any(Directory.Exists);

    /// <summary>
    /// Only the first two roots end in "projects" and are scanned from the start; the two AppData
    /// roots yield files only below a "projects" folder that sits directly inside a ".claude"
    /// folder.
    /// </summary>
    internal static ClaudeLocalLogReader Current()
    {
        var configured = ClaudeStatsCacheProfile.CreateCurrent().ConfigDirectory;

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return new(
            Path.Combine(configured, "projects"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "claude", "projects"),
            Path.Combine(appData, "Claude", "claude-code-sessions"),
            Path.Combine(appData, "Claude", "local-agent-mode-sessions"));
    }

    internal async Task<AiUsageFetchResult> ReadAsync(
        string scope,
        DateTimeOffset now,
        CancellationToken cancel,
        TimeZoneInfo? timeZone = null)
    {
        // The caller's token is linked with a 15-second timeout, and cancel is reassigned so every
        // later check and read sees the timeout. An expired deadline surfaces as cancellation, not
        // as a partial result.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        cancel = deadline.Token;
        var rows = new Dictionary<string, LogRow>(StringComparer.Ordinal);
        // Full paths are compared case-insensitively, so a file that is reachable through two
        // roots is read only once.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var partial = false;
        long bytes = 0, consumed = 0;
        var folders = 0;
        foreach (var root in _roots)
        {
            if (!Directory.Exists(root)) continue;
            var pending = new Stack<(string Directory, bool LogRoot, int Depth)>();
            // A root counts as a log root only if its own final name is "projects".
            pending.Push((root, Path.GetFileName(root) == "projects", 0));
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var (directory, logRoot, depth) = pending.Pop();
                // The folder counter spans all roots. Once it passes 10,000, every later root
                // stops after its first pop, which ends the whole walk.
                if (++folders > 10_000)
                {
                    partial = true;
                    pending.Clear();
                    break;
                }
                try
                {
                    // Reparse points such as symlinks and junctions are never followed, and that
                    // includes a root itself.
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                    {
                        partial = true;
                        continue;
                    }
                    foreach (var child in Directory.EnumerateDirectories(directory))
                    {
                        // Children of a folder at depth 12 or deeper are not queued, and queuing
                        // also stops once 10,000 folders are pending.
                        if (depth >= 12 || pending.Count >= 10_000)
                        {
                            partial = true;
                            break;
                        }
                        // Log-root status is inherited, so every folder below a log root is
                        // scanned; otherwise a child becomes a log root only when it is named
                        // "projects" and its parent is named ".claude".
                        pending.Push((child, logRoot ||
                            Path.GetFileName(child) == "projects" &&
                            Path.GetFileName(directory) == ".claude", depth + 1));
                    }
                    if (!logRoot) continue;
                    foreach (var path in Directory.EnumerateFiles(directory, "*.jsonl"))
                    {
                        cancel.ThrowIfCancellationRequested();
                        // Files are registered before the limit checks, so the 4096-file cap below
                        // counts files that were skipped as well as files that were read.
                        if (!seenFiles.Add(Path.GetFullPath(path))) continue;
                        var info = new FileInfo(path);
                        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            partial = true;
                            continue;
                        }
                        // The limits are 16 MiB for one file and 256 MiB in total, both judged by
                        // the size on disk before the file is opened.
                        if (seenFiles.Count > 4096 || info.Length > 16L << 20 ||
                            bytes + info.Length > 256L << 20)
                        {
                            partial = true;
                            continue;
                        }
                        bytes += info.Length;
                        // Sharing ReadWrite and Delete allows files to be read while the writing
                        // process still has them open.
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete);
                        using var reader = new StreamReader(
                            stream,
                            new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
                        var lineNumber = 0;
                        while (await reader.ReadLineAsync(cancel).ConfigureAwait(false) is { } line)
                        {
                            // Counts decoded bytes plus one for each line break. Exceeding 256 MiB
                            // throws out of ReadAsync, because this line is outside the per-line
                            // catch and the outer catch does not take ClaudeSourceException.
                            consumed += Encoding.UTF8.GetByteCount(line) + 1L;
                            if (consumed > 256L << 20) throw new ClaudeSourceException("logs_scan_limit");
                            // Ends reading a file once its stream position passes 16 MiB, for
                            // example when the file grew after its size was checked.
                            if (stream.Position > 16L << 20) { partial = true; break; }
                            lineNumber++;
                            // Once the row cap is passed, every later file stops at its first
                            // line.
                            if (line.Length > 1_048_576 || rows.Count > 250_000)
                            {
                                partial = true;
                                break;
                            }
                            try
                            {
                                var row = ParseRow(line, path + ":" + lineNumber);
                                if (row is null)
                                    continue;
                                // The new row replaces an existing one when it is complete and the
                                // existing one is not, or when both have the same completeness and
                                // the new row is not older. A complete row is never replaced by an
                                // incomplete one, and on equal times the row read later wins.
                                if (!rows.TryGetValue(row.Key, out var existing) ||
                                    (existing.Incomplete && !row.Incomplete) ||
                                    existing.Incomplete == row.Incomplete && row.Time >= existing.Time)
                                    rows[row.Key] = row;
                            }
                            catch (Exception error) when (error is JsonException or
                                FormatException or OverflowException or ClaudeSourceException)
                            {
                                partial = true;
                            }
                        }
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                    DecoderFallbackException)
                {
                    partial = true;
                }
            }
        }
        cancel.ThrowIfCancellationRequested();
        // With no rows at all, the error tells apart a scan that skipped something
        // ("logs_unreadable") from one that found nothing to read.
        if (rows.Count == 0)
            throw new ClaudeSourceException(partial ? "logs_unreadable" : "logs_missing");
        partial |= rows.Values.Any(r => r.Incomplete);
        var complete = rows.Values.Where(r => !r.Incomplete).ToArray();
        // Rows that are all incomplete fail the read, because the snapshot totals use complete
        // rows only.
        if (complete.Length == 0) throw new ClaudeSourceException("logs_incomplete");
        var zone = timeZone ?? TimeZoneInfo.Local;
        // Rows are grouped by calendar date in the given zone, which is the machine's local zone
        // when none is passed; the record id embeds that date as yyyyMMdd.
        var records = rows.Values.GroupBy(r => TimeZoneInfo.ConvertTime(r.Time, zone).Date).Select(group =>
        {
            var groupComplete = group.Where(row => !row.Incomplete).ToArray();
            return new AiUsageHistoryRecord(
                $"claude-logs-local-{group.Key:yyyyMMdd}",
                "claude",
                scope,
                new DateTimeOffset(group.Key, TimeSpan.Zero),
                groupComplete.Length == 0 ? null : Totals(groupComplete),
                null,
                AiUsageCoverage.Partial,
                partial || groupComplete.Length != group.Count(),
                null,
                null,
                AiUsageHistoryConflictPolicy.ReplaceExisting);
        }).ToArray();
        // Snapshot totals cover complete rows only, while the latest-activity time is the maximum
        // over all rows, incomplete ones included.
        return new(new(
            "claude",
            new AiUsageAccount(scope, "Local Claude history (all local accounts)", null, null),
            [], null, Totals(complete), null, null,
            new AiUsageProvenance(StrategyId, AiUsageSourceKind.LocalLog, "Claude Code / Desktop local JSONL; not account quota"),
            AiUsageFreshness.Fresh, AiUsageCoverage.Partial, rows.Values.Max(r => r.Time), now),
            new(records, []));
    }

    /// <summary>
    /// Returns null for lines that are not used, such as non-assistant lines, lines without message
    /// or usage objects, and lines with no token counts. Throws on malformed JSON, on a bad
    /// timestamp and on a bad count.
    /// </summary>
    private static LogRow? ParseRow(string line, string fallback)
    {
        using var document = JsonDocument.Parse(line, new JsonDocumentOptions { MaxDepth = 64 });
        var root = document.RootElement;
        if (ClaudeAccountUsageParser.Text(root, "type") != "assistant") return null;
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) return null;
        if (!message.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object) return null;
        // The timestamp is checked before the counts, so an assistant line with a usage object but
        // an unreadable time throws even if it has no counts. A time without an offset is read as
        // UTC.
        if (!DateTimeOffset.TryParse(ClaudeAccountUsageParser.Text(root, "timestamp"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var time))
            throw new ClaudeSourceException("invalid_log_time");
        var input = Count(usage, "input_tokens");
        var output = Count(usage, "output_tokens");
        var cacheRead = Count(usage, "cache_read_input_tokens");
        var cacheCreate = Count(usage, "cache_creation_input_tokens");
        if (input == null && output == null && cacheRead == null && cacheCreate == null) return null;
        var session = ClaudeAccountUsageParser.Text(root, "sessionId");
        var messageId = ClaudeAccountUsageParser.Text(message, "id");
        var requestId = ClaudeAccountUsageParser.Text(root, "requestId");
        // The key is built from the request id and message id if both are present, otherwise from
        // the session id and message id. Failing both, it uses the file path and line number,
        // which never matches any other line.
        var key = !string.IsNullOrWhiteSpace(messageId) && !string.IsNullOrWhiteSpace(requestId)
            ? "request:" + requestId + ":" + messageId
            : !string.IsNullOrWhiteSpace(messageId) && !string.IsNullOrWhiteSpace(session)
                ? "session:" + session + ":" + messageId : fallback;
        // A row is incomplete when stop_reason is present and JSON null, input is above zero,
        // output is exactly zero and both cache counts are zero or absent. A missing input or
        // output makes the lifted comparisons false, so such a row is treated as complete.
        return new(key, time, input, output, cacheRead, cacheCreate, session,
            message.TryGetProperty("stop_reason", out var stop) && stop.ValueKind == JsonValueKind.Null &&
            input > 0 && output == 0 && (cacheRead ?? 0) == 0 && (cacheCreate ?? 0) == 0);
    }

    private static long? Count(JsonElement value, string name)
    {
        // An absent or null count gives null. A non-numeric value, a value outside Int64 or a
        // negative value throws "invalid_log_count", which skips that line.
        if (!value.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null) return null;
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt64(out var count) || count < 0)
            throw new ClaudeSourceException("invalid_log_count");
        return count;
    }

    private static AiUsageTotals Totals(LogRow[] rows)
    {
        static long? Sum(IEnumerable<long?> values)
        {
            var present = values.Where(value => value.HasValue).Select(value => value!.Value).ToArray();
            // Nulls are skipped, and the result is null only if every value is null. Checked
            // addition makes an overflow throw OverflowException out of ReadAsync, since Totals
            // runs outside the per-line catch.
            return present.Length == 0 ? null : present.Aggregate(0L, (total, next) => checked(total + next));
        }
        var input = Sum(rows.Select(r => r.Input));
        var output = Sum(rows.Select(r => r.Output));
        var cacheRead = Sum(rows.Select(r => r.CacheRead));
        var cacheCreate = Sum(rows.Select(r => r.CacheCreate));
        // The session count is given only when every row has a session id, otherwise it is null.
        // The grand total sums the four per-kind sums, so input 100, output 20, cache read null
        // and cache creation 5 give 125.
        return new(input, output, rows.Length,
            rows.All(r => !string.IsNullOrWhiteSpace(r.Session))
                ? rows.Select(r => r.Session).Distinct().LongCount()
                : null,
            Sum([input, output, cacheRead, cacheCreate]), cacheRead, cacheCreate);
    }

    /// <summary>
    /// One deduplicated assistant usage entry. Null counts mean the field was absent or null in the
    /// log, and Incomplete marks the partial-message pattern found by ParseRow.
    /// </summary>
    private sealed record LogRow(
        string Key,
        DateTimeOffset Time,
        long? Input,
        long? Output,
        long? CacheRead,
        long? CacheCreate,
        string? Session,
        bool Incomplete);
}
