using Godot;
using MisaDex.Infrastructure.AiUsage.Claude;
using MisaDex.Infrastructure.AiUsage.Codex;

namespace MisaDex.Gameplay.AiUsage;

/// <summary>
/// Runs the AI usage refresh for the receiver: Codex quota through its OAuth usage service,
/// Claude quota through the Claude Code CLI and Claude token totals from local logs. It refreshes
/// on start and then every five minutes, keeps its settings and last snapshots across starts
/// (project setting albenia/ai_usage_dir) and projects the summary of the slots' bindings.
/// </summary>
public partial class AiUsageReceiverController : Node
{
    public const string DataDirectorySetting = "albenia/ai_usage_dir";
    internal const string ClaudeProfileAccountId = "claude-code-profile";
    internal const string ClaudeLogScope = "claude-local-logs";
    /// <summary>
    /// Without credentials there is no account to derive an id from; this one stands for "signed out".
    /// </summary>
    private const string CodexSignedOutAccountId = "codex-signed-out";
    private const AiUsageAutoRefreshInterval RefreshInterval = AiUsageAutoRefreshInterval.FiveMinutes;
    private static readonly TimeSpan HistoryKept = TimeSpan.FromDays(90);
    private static readonly AiProviderDescriptor CodexProvider = new("codex", [CodexOAuthUsageParser.StrategyId]);
    private static readonly AiProviderDescriptor ClaudeProvider = new("claude", [ClaudeCliUsageParser.StrategyId, ClaudeLocalLogReader.StrategyId]);

    private readonly Dictionary<string, AiUsageSnapshot> _latest = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stopping = new();
    private readonly Func<DateTimeOffset> _clock = () => DateTimeOffset.UtcNow;
    private AiUsageRefreshPipeline _pipeline = null!;
    private IAiUsageHistoryStore _history = null!;
    private IAiUsageStateStore _state = null!;
    private Task _queue = Task.CompletedTask;

    public event Action<AiUsageReceiverSummary>? SummaryChanged;

    public AiUsageReceiverSummary CurrentSummary { get; private set; } = AiUsageReceiverSummary.Offline;

    public AiReceiverMonitor Monitor { get; private set; } = null!;

    public override void _Ready()
    {
        var directory = ProjectSettings.GlobalizePath(ProjectSettings.GetSetting(DataDirectorySetting, "user://ai-usage").AsString());
        _state = new AiUsageStateFileStore(Path.Combine(directory, "state.json"));
        _history = new AiUsageHistoryFileStore(Path.Combine(directory, "history.json"));
        var now = _clock();
        var restored = _state.Load(now).State;
        // Restored snapshots show as stale until a refresh replaces them.
        var snapshots = (restored?.Snapshots ?? [])
            .Where(snapshot => snapshot.HasMeasuredValues)
            .Select(snapshot => snapshot.WithRefreshState(AiUsageFreshness.Stale, snapshot.Coverage, now, snapshot.Attempts))
            .ToArray();
        foreach (var snapshot in snapshots)
            _latest[Key(snapshot)] = snapshot;
        _pipeline = new AiUsageRefreshPipeline(
            [
                new CodexOAuthUsageStrategy(),
                new ClaudeCliUsageStrategy(new ClaudeCliUsageClient(new ClaudeCliSessionFactory()), _clock),
                new ClaudeLocalLogStrategy(ClaudeLocalLogReader.Current(), _clock),
            ],
            _clock,
            snapshots);
        Monitor = new AiReceiverMonitor(restored?.Settings ?? AiReceiverSettings.Default, RefreshProviderAsync, () =>
        {
            SaveState();
            Publish();
        });
        CurrentSummary = AiUsageReceiverSummaryProjector.Project(Dataset(), Monitor.Settings.Slots, now);

        var timer = new Godot.Timer { WaitTime = (int)RefreshInterval * 60, Autostart = true };
        timer.Timeout += () => _ = RefreshAsync();
        AddChild(timer);
        _ = RefreshAsync();
    }

    public override void _ExitTree()
    {
        _stopping.Cancel();
    }

    /// <summary>
    /// Refreshes every enabled provider. While a refresh runs, the running one is returned instead
    /// of starting another.
    /// </summary>
    internal Task RefreshAsync() =>
        _queue.IsCompleted ? Enqueue(async () =>
        {
            foreach (var provider in new[] { CodexProvider.ProviderId, ClaudeProvider.ProviderId })
            {
                if (Monitor.Settings.Provider(provider).Enabled)
                    await RefreshCoreAsync(provider);
            }
        }) : _queue;

    /// <summary>
    /// The snapshots of enabled providers with their usage history of the last two days.
    /// </summary>
    internal AiUsageDataset Dataset()
    {
        var now = _clock();
        var snapshots = _latest.Values.Where(snapshot => Monitor.Settings.Provider(snapshot.ProviderId).Enabled).ToArray();
        var history = snapshots.SelectMany(snapshot => _history.QueryUsage(
            snapshot.ProviderId, snapshot.Account.AccountId, now.AddDays(-2), now.AddDays(1))).ToArray();
        return new AiUsageDataset(snapshots, history);
    }

    private Task RefreshProviderAsync(string providerId) => Enqueue(() => RefreshCoreAsync(providerId));

    /// <summary>
    /// Refreshes run one after another, as the pipeline allows only one at a time.
    /// </summary>
    private Task Enqueue(Func<Task> work)
    {
        var previous = _queue;
        return _queue = RunAfter();

        async Task RunAfter()
        {
            try
            {
                await previous;
            }
            catch (Exception)
            {
                // The earlier refresh's failure belongs to its own caller.
            }
            await work();
            SaveState();
            Publish();
        }
    }

    private async Task RefreshCoreAsync(string providerId)
    {
        var outcomes = new List<AiUsageRefreshOutcome>();
        try
        {
            if (providerId == CodexProvider.ProviderId)
            {
                outcomes.Add(await RefreshAccountAsync(CodexProvider, ResolveCodexAccountId(), CodexOAuthUsageParser.StrategyId));
            }
            else
            {
                outcomes.Add(await RefreshAccountAsync(ClaudeProvider, ClaudeProfileAccountId, ClaudeCliUsageParser.StrategyId));
                outcomes.Add(await RefreshAccountAsync(ClaudeProvider, ClaudeLogScope, ClaudeLocalLogReader.StrategyId));
            }
            // The best outcome stands for the provider: one live source makes it connected.
            Monitor.Report(providerId, outcomes.Min(), null);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            Monitor.Report(providerId, outcomes.Count > 0 ? outcomes.Min() : null, $"{providerId} usage refresh could not run ({error.GetType().Name}).");
        }
    }

    private async Task<AiUsageRefreshOutcome> RefreshAccountAsync(AiProviderDescriptor provider, string accountId, string strategyId)
    {
        var result = await _pipeline.RefreshAsync(provider, accountId, strategyId, _stopping.Token);
        // One account per provider and source is shown: a Codex sign-in to another account
        // replaces the previous account's snapshot.
        if (provider == CodexProvider)
        {
            foreach (var key in _latest.Keys.Where(key => key.StartsWith(provider.ProviderId + "\n", StringComparison.Ordinal)).ToArray())
                _latest.Remove(key);
        }
        _latest[Key(result.Snapshot)] = result.Snapshot;
        _history.Append(result.History);
        return result.Outcome;
    }

    private static string ResolveCodexAccountId()
    {
        try
        {
            return new CodexAccountIdentityResolver(new CodexOAuthCredentialStore()).ResolveAccountId();
        }
        catch (CodexOAuthCredentialsException)
        {
            return CodexSignedOutAccountId;
        }
    }

    private void Publish()
    {
        var summary = AiUsageReceiverSummaryProjector.Project(Dataset(), Monitor.Settings.Slots, _clock());
        if (summary == CurrentSummary)
            return;
        CurrentSummary = summary;
        SummaryChanged?.Invoke(summary);
    }

    private void SaveState()
    {
        var now = _clock();
        _history.PruneBefore(now - HistoryKept);
        _state.Save(new AiUsagePersistedState(
            Monitor.Settings,
            _latest.Values.Where(snapshot => snapshot.HasMeasuredValues).ToArray(),
            now));
    }

    private static string Key(AiUsageSnapshot snapshot) => snapshot.ProviderId + "\n" + snapshot.Account.AccountId;
}
