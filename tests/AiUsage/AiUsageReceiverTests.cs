/*
 * Runs AiUsageReceiverController end to end against a local Python usage service and a claude
 * command, with one JSON ledger written in the constructor. Each test points project settings and
 * environment variables at a fresh temporary directory. It may start the service and write codex
 * credentials, then attaches a controller with Start and awaits RefreshAsync. It then checks
 * CurrentSummary, the Dataset() snapshots and history, and the Monitor views. Calling Start again
 * over the same data directory shows what the controller kept between runs. Dispose stops the
 * service before it deletes the directory that holds the ledger.
 */
using System.Diagnostics;
using System.Text.Json;
using Godot;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.AiUsage;

/// <summary>
/// Runs the receiver controller against the stand-ins in stubs/ai-usage. One class, so the
/// settings and environment it changes are never shared with a parallel test.
/// </summary>
public sealed class AiUsageReceiverTests : IDisposable
{
    private static readonly string Stubs = Path.Combine(ProjectSettings.GlobalizePath("res://"), "stubs", "ai-usage");
    private readonly TempDir _temp = new();
    /// <summary>
    /// Captured once, so the ledger's event times, the log rows and the reset-time ranges all
    /// measure from the same instant. The ±2 s and ±1 min ranges absorb the time the refresh itself
    /// takes.
    /// </summary>
    private readonly DateTimeOffset _now = DateTimeOffset.UtcNow;
    /// <summary>
    /// Null whenever no service is running; StartService sets it and StopService clears it.
    /// </summary>
    private Process? _service;

    public AiUsageReceiverTests()
    {
        // Every path lies inside the temp directory, so each test starts with no saved snapshots.
        // The claude command points at a file that is never created, so the claude quota source
        // stays unavailable until a test sets a real command. The usage URL stays empty until
        // StartService fills it in.
        ProjectSettings.SetSetting(AiUsageReceiverController.DataDirectorySetting, Path.Combine(_temp.Path, "data"));
        ProjectSettings.SetSetting("albenia/claude_command", Path.Combine(_temp.Path, "no-claude"));
        ProjectSettings.SetSetting("albenia/codex_credentials_file", Path.Combine(_temp.Path, "codex.json"));
        ProjectSettings.SetSetting("albenia/codex_usage_url", "");
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(_temp.Path, "claude"));
        Environment.SetEnvironmentVariable("CLAUDE_STANDIN_LEDGER", Path.Combine(_temp.Path, "ledger.json"));
        // Worked figures for claude, from the events below: the 5-hour session holds only the 30
        // units from an hour ago, so 30 of 100. The all-models week holds 30 + 100 = 130 of 1000.
        // The sonnet week holds only the 30 sonnet units, so 30 of 500.
        File.WriteAllText(Path.Combine(_temp.Path, "ledger.json"), JsonSerializer.Serialize(new
        {
            codex = new
            {
                accounts = new[]
                {
                    new
                    {
                        // Only acct-1 matches the credentials that WriteCredentials stores, and
                        // the asserted figures leave out acct-2's 900 units. Worked figures: the
                        // 5h window holds only the 50 units from 10 minutes ago, so 50 of 200 is
                        // 25% used and 75% left. The 7d window holds 50 + 300 = 350 of 1000, so
                        // 65% left. Credits are 50 − 5 − 10 = 35.
                        token = "token-1", account_id = "acct-1", plan_type = "pro", credits = 50,
                        windows = new Dictionary<string, object>
                        {
                            ["primary_window"] = new { seconds = 18000, capacity = 200 },
                            ["secondary_window"] = new { seconds = 604800, capacity = 1000 },
                        },
                    },
                },
                events = new[]
                {
                    new { account_id = "acct-1", at = _now.AddMinutes(-10).ToString("O"), units = 50, credits = 5 },
                    new { account_id = "acct-1", at = _now.AddDays(-2).ToString("O"), units = 300, credits = 10 },
                    new { account_id = "acct-2", at = _now.AddMinutes(-5).ToString("O"), units = 900, credits = 40 },
                },
            },
            claude = new
            {
                plan = "Claude Max 5x",
                windows = new object[]
                {
                    new { label = "Current session", seconds = 18000, capacity = 100 },
                    new { label = "Current week (all models)", seconds = 604800, capacity = 1000 },
                    new { label = "Current week (Sonnet only)", seconds = 604800, capacity = 500, model = "sonnet" },
                },
                events = new[]
                {
                    new { at = _now.AddHours(-1).ToString("O"), units = 30, model = "sonnet" },
                    new { at = _now.AddDays(-3).ToString("O"), units = 100, model = "opus" },
                },
            },
        }));
    }

    public void Dispose()
    {
        // The service goes first, since its process reads a ledger inside the directory that is
        // deleted next.
        StopService();
        _temp.Dispose();
    }

    [Fact]
    public async Task CodexQuotaAndCreditsFromTheServiceBecomeTheSummary()
    {
        // The service starts before the credentials are written and before Start, so the first
        // refresh finds both the URL setting and the token file.
        StartService();
        WriteCredentials(_now.AddHours(1));
        var controller = Start();
        var changes = new List<AiUsageReceiverSummary>();
        // Records every SummaryChanged; Assert.Single below shows that one refresh raises it
        // exactly once, with the same summary that CurrentSummary then holds.
        controller.SummaryChanged += changes.Add;

        await controller.RefreshAsync();

        // 5h: 50 of 200 used; 7d: 350 of 1000 used, the lower remainder.
        var summary = controller.CurrentSummary;
        // 65% is the smaller of the two remainders, 75% for the 5h window against 65% for the 7d
        // window.
        Assert.Equal(("65%", AiUsageIndicatorTone.Success), (summary.RemainingQuota.Value, summary.RemainingQuota.Tone));
        Assert.Equal("--", summary.TodayTokens.Value);
        Assert.Equal("LIVE", summary.DataStatus.Value);
        Assert.Equal(summary, Assert.Single(changes));
        var codex = Assert.Single(controller.Dataset().Snapshots, snapshot => snapshot.ProviderId == "codex");
        Assert.Equal(35m, codex.Credits!.Balance);
        Assert.Equal("pro", codex.Account.PlanName);
        var primary = codex.RateWindows.Single(window => window.WindowId == "codex-primary-window");
        // 300 minutes comes from the window's 18000 seconds; 25 is the used percentage, from 50 of
        // 200.
        Assert.Equal(("Codex · Primary · 5h", 25m, 300L), (primary.Label, primary.Used!.Value, primary.WindowMinutes!.Value));
        // The reset is expected five hours after the oldest counted event, which was 10 minutes
        // ago.
        Assert.InRange(primary.ResetsAt!.Value, _now.AddMinutes(-10).AddHours(5).AddSeconds(-2), _now.AddMinutes(-10).AddHours(5).AddSeconds(2));
        Assert.Equal("CONNECTED", controller.Monitor.View("codex")!.Status);
    }

    [Fact]
    public async Task ClaudeQuotaIsReadThroughTheClaudeCommand()
    {
        // Swaps the missing command for the script, so only the claude path is available. No
        // service is started, so codex stays signed out.
        ProjectSettings.SetSetting("albenia/claude_command", Path.Combine(Stubs, "claude"));
        var controller = Start();

        await controller.RefreshAsync();

        // The "claude-code-profile" account tells this quota snapshot apart from the
        // "claude-local-logs" snapshot that the log test checks.
        var claude = Assert.Single(controller.Dataset().Snapshots, snapshot => snapshot.Account.AccountId == "claude-code-profile");
        Assert.Equal(AiUsageFreshness.Fresh, claude.Freshness);
        Assert.Equal("Claude Max 5x", claude.Account.PlanName);
        // 13 comes from 130 of 1000 and 6 from 30 of 500. The opus event counts only toward the
        // all-models week.
        Assert.Equal(
            new[] { ("five-hour", 30m), ("weekly-all-models", 13m), ("weekly-sonnet", 6m) },
            claude.RateWindows.Select(window => (window.WindowId, window.Used!.Value)));
        var session = claude.RateWindows[0].ResetsAt!.Value;
        // The hour-old event plus 5 hours gives a reset about four hours from now, with a minute
        // either side.
        Assert.InRange(session, _now.AddHours(4).AddMinutes(-1), _now.AddHours(4).AddMinutes(1));
        Assert.Equal("CONNECTED", controller.Monitor.View("claude")!.Status);
        // The default slots show Codex, which is signed out.
        Assert.Equal("OFF", controller.CurrentSummary.DataStatus.Value);
    }

    [Fact]
    public async Task ClaudeTokenTotalsPerDayComeFromLocalLogs()
    {
        // Noon UTC keeps today and yesterday each on a single UTC date. Id converts to local time
        // before formatting, to match the record ids being looked up.
        var today = new DateTimeOffset(_now.UtcDateTime.Date.AddHours(12), TimeSpan.Zero);
        var yesterday = today.AddDays(-1);
        var folder = Path.Combine(_temp.Path, "claude", "projects", "game");
        Directory.CreateDirectory(folder);
        // Worked totals: the q1/m1 row appears twice but counts once, 100 + 50 + 10 cache read =
        // 160, and q2's 7 + 3 brings yesterday to 170. Today has q3's 5 + 5 = 10, while q4 with no
        // stop reason and the "not json" line add nothing. That gives 180 tokens over 3 counted
        // rows.
        File.WriteAllLines(Path.Combine(folder, "session.jsonl"),
        [
            Row(yesterday, "q1", "m1", 100, 50, "end_turn", cacheRead: 10),
            Row(yesterday.AddMinutes(1), "q1", "m1", 100, 50, "end_turn", cacheRead: 10),
            Row(yesterday.AddMinutes(2), "q2", "m2", 7, 3, "end_turn"),
            Row(today, "q3", "m3", 5, 5, "end_turn"),
            Row(today.AddMinutes(1), "q4", "m4", 200, 0, null),
            "not json",
        ]);
        var controller = Start();

        await controller.RefreshAsync();

        var days = controller.Dataset().History.Where(record => record.ProviderId == "claude").ToDictionary(record => record.RecordId);
        string Id(DateTimeOffset at) => $"claude-logs-local-{TimeZoneInfo.ConvertTime(at, TimeZoneInfo.Local):yyyyMMdd}";
        Assert.Equal(170L, days[Id(yesterday)].Usage!.TotalTokens);
        Assert.Equal(10L, days[Id(today)].Usage!.TotalTokens);
        Assert.All(days.Values, record => Assert.True(record.IsPartial));
        var logs = Assert.Single(controller.Dataset().Snapshots, snapshot => snapshot.Account.AccountId == "claude-local-logs");
        Assert.Equal((180L, 3), (logs.Usage!.TotalTokens!.Value, logs.Usage.RowCount));
    }

    [Fact]
    public async Task AFailingSourceKeepsTheLastGoodSnapshotAsStaleAcrossStarts()
    {
        StartService();
        // A null expiry still counts as usable credentials, as the LIVE status below shows.
        WriteCredentials(null);
        var first = Start();
        await first.RefreshAsync();
        Assert.Equal("LIVE", first.CurrentSummary.DataStatus.Value);

        // With the service gone, the same controller's refresh fails. The summary keeps the last
        // 65% but marks it OLD, and the snapshot records one Failed attempt.
        StopService();
        await first.RefreshAsync();
        Assert.Equal(("65%", "OLD"), (first.CurrentSummary.RemainingQuota.Value, first.CurrentSummary.DataStatus.Value));
        var stale = Assert.Single(first.Dataset().Snapshots, snapshot => snapshot.ProviderId == "codex");
        Assert.Equal(AiUsageStrategyAttemptOutcome.Failed, Assert.Single(stale.Attempts).Outcome);

        // A restart shows the kept snapshot as old before and after its failing refresh.
        var restarted = Start();
        Assert.Equal(("65%", "OLD"), (restarted.CurrentSummary.RemainingQuota.Value, restarted.CurrentSummary.DataStatus.Value));
        await restarted.RefreshAsync();
        Assert.Equal("OLD", restarted.CurrentSummary.DataStatus.Value);

        // Without a good snapshot to fall back on, the failure shows as an error.
        ProjectSettings.SetSetting(AiUsageReceiverController.DataDirectorySetting, Path.Combine(_temp.Path, "other"));
        // A different data directory holds no saved snapshot, so the same failure shows as "--"
        // with ERR and the ErrorBreathing effect.
        var fresh = Start();
        await fresh.RefreshAsync();
        Assert.Equal(("--", "ERR", AiUsageIndicatorEffect.ErrorBreathing),
            (fresh.CurrentSummary.RemainingQuota.Value, fresh.CurrentSummary.DataStatus.Value, fresh.CurrentSummary.DataStatus.Effect));
    }

    [Fact]
    public async Task BoundSlotsShowTheirProvidersMetric()
    {
        StartService();
        WriteCredentials(null);
        ProjectSettings.SetSetting("albenia/claude_command", Path.Combine(Stubs, "claude"));
        var folder = Path.Combine(_temp.Path, "claude", "projects", "game");
        Directory.CreateDirectory(folder);
        // 5000 input plus 2500 output tokens make 7,500 today, shown as "7.5K".
        File.WriteAllLines(Path.Combine(folder, "session.jsonl"), [Row(_now, "q1", "m1", 5000, 2500, "end_turn")]);
        var controller = Start();
        await controller.RefreshAsync();

        // Slot 0 fills the RemainingQuota field, slot 1 TodayTokens and slot 2 DataStatus, with
        // each field's label following its new metric.
        controller.Monitor.SetSlot(0, new AiSlotBinding("claude", AiSlotMetric.TodayTokens));
        controller.Monitor.SetSlot(1, new AiSlotBinding("codex", AiSlotMetric.WeeklyQuota));
        controller.Monitor.SetSlot(2, new AiSlotBinding("claude", AiSlotMetric.Quota));

        // Codex 7d: 350 of 1000 used; its 5h window has 75% left. Claude's quota comes from the
        // /usage snapshot, older than the local logs one: its session has 70% left.
        var summary = controller.CurrentSummary;
        Assert.Equal(("TODAY", "7.5K", "claude", "Claude used 7,500 tokens today."),
            (summary.RemainingQuota.Label, summary.RemainingQuota.Value, summary.RemainingQuota.ProviderId, summary.RemainingQuota.Description));
        Assert.Equal(("WEEK", "65%", "codex"), (summary.TodayTokens.Label, summary.TodayTokens.Value, summary.TodayTokens.ProviderId));
        Assert.Equal(("LEFT", "70%", "claude", false), (summary.DataStatus.Label, summary.DataStatus.Value, summary.DataStatus.ProviderId, summary.DataStatus.IsStatus));
        // A restarted controller gives an equal summary, so the slot bindings and snapshots
        // persist in the data directory.
        var restarted = Start();
        await restarted.RefreshAsync();
        Assert.Equal(summary, restarted.CurrentSummary);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MissingOrExpiringCodexCredentialsCountAsUnavailable(bool expiring)
    {
        // Without expiring, no credentials file is written at all; with it, the file expires in 3
        // minutes. Both give the unavailable result even though the service is running.
        StartService();
        if (expiring)
            WriteCredentials(_now.AddMinutes(3));
        var controller = Start();

        await controller.RefreshAsync();

        Assert.Equal(("--", "OFF"), (controller.CurrentSummary.RemainingQuota.Value, controller.CurrentSummary.DataStatus.Value));
        var codex = Assert.Single(controller.Dataset().Snapshots, snapshot => snapshot.ProviderId == "codex");
        Assert.Equal(AiUsageFreshness.Unavailable, codex.Freshness);
        // The attempt is Unavailable rather than Failed, so the summary shows OFF instead of ERR.
        Assert.Equal(AiUsageStrategyAttemptOutcome.Unavailable, Assert.Single(codex.Attempts).Outcome);
        Assert.Equal("NOT CONNECTED", controller.Monitor.View("codex")!.Status);
    }

    [Fact]
    public async Task TurningCodexOffShowsTheOfflineSummaryAndIsKept()
    {
        StartService();
        WriteCredentials(null);
        var controller = Start();
        await controller.RefreshAsync();

        controller.Monitor.SetEnabled("codex", false, _now);

        Assert.Equal(("--", "--", "OFF"),
            (controller.CurrentSummary.RemainingQuota.Value, controller.CurrentSummary.TodayTokens.Value, controller.CurrentSummary.DataStatus.Value));
        // A fresh controller reads the provider as disabled, so the switch was saved and not only
        // held in memory.
        Assert.False(Start().Monitor.Settings.Provider("codex").Enabled);
    }

    private static AiUsageReceiverController Start()
    {
        // Each controller gets its own SceneTree and is added under that tree's Root.
        var controller = new AiUsageReceiverController();
        new SceneTree().Root.AddChild(controller);
        return controller;
    }

    /// <summary>
    /// A null expiry is written as expires_at: null.
    /// </summary>
    private void WriteCredentials(DateTimeOffset? expiresAt) =>
        File.WriteAllText(Path.Combine(_temp.Path, "codex.json"), JsonSerializer.Serialize(new
        {
            tokens = new { access_token = "token-1", account_id = "acct-1" },
            expires_at = expiresAt?.ToString("O"),
        }));

    /// <summary>
    /// Builds one assistant log line with request and message ids, a stop reason and the token
    /// counts. The timestamp is UTC with milliseconds and a Z suffix.
    /// </summary>
    private static string Row(DateTimeOffset at, string request, string message, long input, long output, string? stop, long? cacheRead = null) =>
        JsonSerializer.Serialize(new
        {
            type = "assistant",
            timestamp = at.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            sessionId = "s1",
            requestId = request,
            message = new
            {
                id = message,
                stop_reason = stop,
                usage = new { input_tokens = input, output_tokens = output, cache_read_input_tokens = cacheRead },
            },
        });

    private void StartService()
    {
        // --port 0 lets the operating system pick a free port. The first line the service prints
        // is read as its URL, and ReadLine blocks until that line arrives.
        _service = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(Stubs, "codex_usage_service.py"), "--ledger", Path.Combine(_temp.Path, "ledger.json"), "--port", "0" },
            RedirectStandardOutput = true,
        })!;
        ProjectSettings.SetSetting("albenia/codex_usage_url", _service.StandardOutput.ReadLine()!);
    }

    private void StopService()
    {
        // Returns early when nothing is running, so Dispose after a test's own StopService does
        // nothing more.
        if (_service is null) return;
        _service.Kill();
        // Waiting after Kill makes sure the process is gone before the next refresh or the
        // directory deletion.
        _service.WaitForExit();
        _service.Dispose();
        _service = null;
    }
}
