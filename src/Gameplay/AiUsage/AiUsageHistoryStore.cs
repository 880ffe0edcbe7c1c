/*
 * AI usage history is stored here and read back per provider and account over a half-open time
 * range. The file store serializes every call with one lock. It reads the file only on the first
 * call and keeps the batch in memory, and after a change it writes a temp file and moves it over
 * the target. Usage records are merged under each record's own policy. Rate-window records keep
 * the first copy of an id.
 */
namespace MisaDex.Gameplay.AiUsage;

public enum AiUsageHistoryConflictPolicy
{
    KeepExisting,
    ReplaceExisting,
}

/// <summary>
/// Range choices for history views, from today up to everything stored.
/// </summary>
public enum AiUsageHistoryRange
{
    Today,
    SevenDays,
    ThirtyDays,
    NinetyDays,
    Year,
    AllAvailable,
}

public interface IAiUsageHistoryStore : IDisposable
{
    /// <summary>
    /// Returns how many records were added, replaced and kept.
    /// </summary>
    AiUsageHistoryAppendResult Append(AiUsageHistoryBatch batch);
    /// <summary>
    /// Both query methods take fromInclusive and toExclusive, so a record stamped exactly at
    /// toExclusive is left out.
    /// </summary>
    IReadOnlyList<AiUsageHistoryRecord> QueryUsage(
        string providerId,
        string accountId,
        DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive);
    IReadOnlyList<AiUsageRateWindowHistoryRecord> QueryRateWindows(
        string providerId,
        string accountId,
        DateTimeOffset fromInclusive,
        DateTimeOffset toExclusive);
    /// <summary>
    /// Returns the number of records of both kinds that were removed.
    /// </summary>
    int PruneBefore(DateTimeOffset cutoffExclusive);
}

/// <summary>
/// Keeps history in one JSON file, rewritten whole after each change. A record whose id is already
/// stored is replaced or skipped by its own conflict policy.
/// </summary>
public sealed class AiUsageHistoryFileStore(string path) : IAiUsageHistoryStore
{
    /// <summary>
    /// Serializes every public call on this instance. Another instance on the same path shares
    /// neither this lock nor the cache.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Load. After that Save keeps it in step, so changes made to the file by
    /// anything else are not read back.
    /// </summary>
    private AiUsageHistoryBatch? _batch;

    public AiUsageHistoryAppendResult Append(AiUsageHistoryBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        lock (_gate)
        {
            var current = Load();
            var usage = current.UsageRecords.ToDictionary(record => record.RecordId, StringComparer.Ordinal);
            // Example: stored ids a and b, and a batch with a (ReplaceExisting), b (KeepExisting)
            // and c gives added 1, replaced 1, kept 1.
            int added = 0, replaced = 0, kept = 0;
            foreach (var record in batch.UsageRecords)
            {
                // An id repeated within one batch is added the first time. The second copy is then
                // judged against it under its own policy.
                if (!usage.ContainsKey(record.RecordId)) added++;
                else if (record.ConflictPolicy == AiUsageHistoryConflictPolicy.ReplaceExisting) replaced++;
                else { kept++; continue; }
                usage[record.RecordId] = record;
            }
            // Rate-window records are measurements at one instant, so a repeated id keeps the first.
            var windows = current.RateWindowRecords.ToList();
            var windowIds = windows.Select(record => record.RecordId).ToHashSet(StringComparer.Ordinal);
            foreach (var record in batch.RateWindowRecords)
            {
                // HashSet.Add returns false for an id already seen, so a later copy from the same
                // batch is also kept out.
                if (windowIds.Add(record.RecordId)) { windows.Add(record); added++; }
                else kept++;
            }
            // Saves even when nothing changed, so the file is rewritten on every Append.
            Save(new AiUsageHistoryBatch(usage.Values.ToArray(), windows));
            return new AiUsageHistoryAppendResult(added, replaced, kept);
        }
    }

    public IReadOnlyList<AiUsageHistoryRecord> QueryUsage(string providerId, string accountId, DateTimeOffset fromInclusive, DateTimeOffset toExclusive)
    {
        // Provider and account ids are matched with ordinal string equality.
        lock (_gate)
            return Load().UsageRecords.Where(record => record.ProviderId == providerId && record.AccountId == accountId &&
                record.OccurredAt >= fromInclusive && record.OccurredAt < toExclusive).ToArray();
    }

    public IReadOnlyList<AiUsageRateWindowHistoryRecord> QueryRateWindows(string providerId, string accountId, DateTimeOffset fromInclusive, DateTimeOffset toExclusive)
    {
        lock (_gate)
            return Load().RateWindowRecords.Where(record => record.ProviderId == providerId && record.AccountId == accountId &&
                record.ObservedAt >= fromInclusive && record.ObservedAt < toExclusive).ToArray();
    }

    public int PruneBefore(DateTimeOffset cutoffExclusive)
    {
        lock (_gate)
        {
            var current = Load();
            // Records stamped exactly at the cutoff are kept.
            var usage = current.UsageRecords.Where(record => record.OccurredAt >= cutoffExclusive).ToArray();
            var windows = current.RateWindowRecords.Where(record => record.ObservedAt >= cutoffExclusive).ToArray();
            // Example: 10 usage records with 4 kept, and 5 windows with all 5 kept, gives 6
            // removed.
            var removed = current.UsageRecords.Count - usage.Length + current.RateWindowRecords.Count - windows.Length;
            // When nothing was removed, the file is not rewritten.
            if (removed > 0) Save(new AiUsageHistoryBatch(usage, windows));
            return removed;
        }
    }

    /// <summary>
    /// No file handle is held between calls, so there is nothing to release.
    /// </summary>
    public void Dispose() { }

    private AiUsageHistoryBatch Load()
    {
        // An unreadable file starts the history afresh rather than stopping the refresh.
        if (_batch is null)
        {
            try { _batch = File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<AiUsageHistoryBatch>(File.ReadAllText(path)) : null; }
            catch (Exception error) when (error is IOException or System.Text.Json.JsonException) { _batch = null; }
            // Covers a missing file, a failed read and a file holding JSON null. Each starts from
            // the empty batch.
            _batch ??= AiUsageHistoryBatch.Empty;
        }
        return _batch;
    }

    private void Save(AiUsageHistoryBatch batch)
    {
        // The cache is set before the file is written.
        _batch = batch;
        // Creates the parent folder, so the first save works in a new location.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The target is never written in place. It is replaced whole by the finished temp file.
        File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(batch));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
