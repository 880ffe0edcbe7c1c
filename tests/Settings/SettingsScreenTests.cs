/*
 * Tests the Settings screen end to end in a fresh Godot SceneTree, opened through the main screen
 * navigator. The constructor moves the user data folder, the provider config folder and the
 * provider project settings into a temp folder and mounts built-in content. Show then builds the
 * tree, starts the beta telemetry runtime in automated-test mode, adds the AI usage controller and
 * the navigator, and configures the Settings screen when it activates. Asynchronous work resumes
 * through the tree's frames, so tests wait with StepUntil. Show replaces the tree, runtime and
 * controller fields, so each test calls it once, after any content setup.
 */
using System.IO.Compression;
using Godot;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Settings;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Settings;

/// <summary>
/// The Settings screen as the navigator shows it, handed the AI usage monitor and the beta log
/// runtime on activation as MainFlowController hands them on.
/// </summary>
public sealed class SettingsScreenTests : IDisposable
{
    /// <summary>
    /// Holds every folder and path the screen and runtime touch for the length of one test,
    /// including beta_logs and beta_exports under the user data folder; it is removed in Dispose.
    /// </summary>
    private readonly TempDir _temp = new();
    /// <summary>
    /// Read by the field initializer, which runs before the constructor body overwrites the
    /// variable, so Dispose can put back the value the process started with, or null if it was
    /// unset.
    /// </summary>
    private readonly string? _userSetting = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");
    /// <summary>
    /// Filled by the navigator's intent callback in Show, one entry per intent raised, so a test
    /// can assert the exact sequence.
    /// </summary>
    private readonly List<MainScreenIntentKind> _intents = [];
    /// <summary>
    /// Assigned by Show; a test must call Show before stepping frames or touching the runtime or
    /// the monitor.
    /// </summary>
    private SceneTree _tree = null!;
    private AiUsageReceiverController _ai = null!;
    private BetaTelemetryRuntime _beta = null!;

    public SettingsScreenTests()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", _temp.Path);
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", Path.Combine(_temp.Path, "claude"));
        ProjectSettings.SetSetting(AiUsageReceiverController.DataDirectorySetting, Path.Combine(_temp.Path, "ai"));
        // Points the command setting at a path inside the temp folder that no test creates.
        ProjectSettings.SetSetting("albenia/claude_command", Path.Combine(_temp.Path, "no-claude"));
        ProjectSettings.SetSetting("albenia/codex_credentials_file", Path.Combine(_temp.Path, "codex.json"));
        ProjectSettings.SetSetting("albenia/codex_usage_url", "");
        TestContent.MountBuiltIn();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", _userSetting);
        _temp.Dispose();
    }

    [Fact]
    public void AiMonitorTabSwitchesAndConnectsProvidersAndBindsSlots()
    {
        var screen = Show();
        // Reads a provider row's Status label anew on every call, so StepUntil sees the text
        // change between frames.
        Label Status(string provider) => screen.GetNode<Label>($"Content/Providers/{provider}/Status");
        var connect = screen.GetNode<Button>("Content/Providers/Claude/Connect");
        // The start's refresh finds no Claude source.
        StepUntil(() => Status("Claude").Text == "NOT CONNECTED");
        // Before any session file exists, both providers are disconnected and the first row's
        // button offers to connect.
        Assert.Equal(("NOT CONNECTED", "CONNECT CLAUDE"), (Status("Codex").Text, connect.Text));

        // Creates a session log under the config folder set in the constructor, which gives the
        // first provider a source to find on the next refresh.
        var projects = Path.Combine(_temp.Path, "claude", "projects", "game");
        Directory.CreateDirectory(projects);
        File.WriteAllText(Path.Combine(projects, "session.jsonl"), "{\"type\":\"assistant\",\"timestamp\":\"" +
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\",\"requestId\":\"q\",\"message\":{\"id\":\"m\",\"stop_reason\":\"end_turn\",\"usage\":{\"input_tokens\":5,\"output_tokens\":5}}}\n");
        connect.Click();
        // The refresh runs asynchronously and resumes through tree frames, so the test steps until
        // the monitor's view of the provider is no longer busy before reading the labels.
        StepUntil(() => !_ai.Monitor.View("claude")!.Busy);
        Assert.Equal(("CONNECTED", "REFRESH"), (Status("Claude").Text, connect.Text));

        var enabled = screen.GetNode<CheckButton>("Content/Providers/Claude/Enabled");
        // Turning the provider off is visible in the settings at once, with no frame stepped, and
        // it hides the connect button.
        enabled.Click();
        Assert.False(_ai.Monitor.Settings.Provider("claude").Enabled);
        Assert.Equal(("CLAUDE   OFF", "OFF", false), (enabled.Text, Status("Claude").Text, connect.Visible));
        enabled.Click();
        // Turning it back on starts another refresh, so the labels are checked only after that
        // refresh ends.
        StepUntil(() => !_ai.Monitor.View("claude")!.Busy);
        Assert.Equal(("CLAUDE   ON", "CONNECTED", true), (enabled.Text, Status("Claude").Text, connect.Visible));

        // Option 1 of the source list and option 4 of the metric list are expected to bind Slot2,
        // which is settings index 1, to the first provider's total tokens; Slot1, index 0, must
        // keep its default.
        screen.GetNode<OptionButton>("Content/Slots/Slot2/Source").Choose(1);
        screen.GetNode<OptionButton>("Content/Slots/Slot2/Metric").Choose(4);
        Assert.Equal(new AiSlotBinding("claude", AiSlotMetric.TotalTokens), _ai.Monitor.Settings.Slots[1]);
        Assert.Equal(AiReceiverSettings.Default.Slots[0], _ai.Monitor.Settings.Slots[0]);
        Assert.Equal("Changes saved automatically. Turn a provider off to pause monitoring.", screen.GetNode<Label>("Content/Notice").Text);
    }

    [Fact]
    public void GuideTabShowsTheTutorialAndRetriesItUntilItLoads()
    {
        // With no content mounted the tutorial image cannot load, so opening the Guide tab shows
        // the Unavailable label instead.
        TestContent.MountNothing();
        var screen = Show();
        var tutorial = screen.GetNode<TextureRect>("Guide/Tutorial");
        screen.GetNode<Button>("Tabs/Guide").Click();
        Assert.True(screen.GetNode<Control>("Guide").Visible);
        Assert.False(screen.GetNode<Control>("Content").Visible);
        Assert.True(screen.GetNode<Label>("Guide/Unavailable").Visible);

        TestContent.MountBuiltIn();
        // Leaving the tab and opening it again makes the screen retry the load, this time with
        // built-in content mounted.
        screen.GetNode<Button>("Tabs/AiMonitor").Click();
        screen.GetNode<Button>("Tabs/Guide").Click();
        Assert.NotNull(tutorial.Texture);
        Assert.True(tutorial.Visible);
        Assert.False(screen.GetNode<Label>("Guide/Unavailable").Visible);
        Assert.True(screen.GetNode<Button>("Tabs/Guide").HasFocus());
        // Each Guide click records one guide_open event in this run's session file. Two
        // occurrences split the text into three parts, so the count is 3 - 1 = 2.
        Assert.Equal(2, File.ReadAllText(SessionFile()).Split("\"guide_open\"").Length - 1);

        // Escape goes back to Main.
        _tree.PushInput(new InputEventKey { Pressed = true, Keycode = Key.Escape });
        // Escape raises exactly one intent, and no other intent came before it.
        Assert.Equal([MainScreenIntentKind.ReturnToMain], _intents);
    }

    [Fact]
    public void BetaLogsTabPacksTheLogsAndHandsOnTheArchive()
    {
        var screen = Show();
        screen.GetNode<Button>("Tabs/BetaLogs").Click();
        // The tab shows the runtime's player ID and, because Show starts the runtime with
        // automatedTest, the test-log scope label.
        Assert.Equal("PLAYER ID   " + _beta.PlayerId, screen.GetNode<Label>("BetaLogs/PlayerId").Text);
        Assert.Equal("AUTOMATED TEST LOGS - not player test data", screen.GetNode<Label>("BetaLogs/Scope").Text);

        // Only the session that this test's Show started exists, so one session is packed.
        Assert.Equal("ZIP ready: 1 session(s). Send this file with your feedback.", Export(screen));
        var path = screen.GetNode<Label>("BetaLogs/Location").Text;
        Assert.Equal(Path.Combine(_temp.Path, "beta_exports"), Path.GetDirectoryName(path));
        using (var archive = ZipFile.OpenRead(path))
            Assert.Equal(["sessions/" + Path.GetFileName(SessionFile())], archive.Entries.Select(entry => entry.FullName));

        screen.GetNode<Button>("BetaLogs/Actions/CopyId").Click();
        Assert.Equal(_beta.PlayerId, DisplayServer.ClipboardGet());
        screen.GetNode<Button>("BetaLogs/Actions/ShowFile").Click();
        // The show-file action hands on the exact export path; once the file is deleted, the same
        // button reports in the status label instead.
        Assert.Equal(path, OS.LastShownInFileManager);
        File.Delete(path);
        screen.GetNode<Button>("BetaLogs/Actions/ShowFile").Click();
        Assert.Equal("Could not open the folder. Your ZIP is saved at the location below.", screen.GetNode<Label>("BetaLogs/Status").Text);
    }

    [Fact]
    public void BetaLogsTabShowsTheMessageOfEachExportFailure()
    {
        var screen = Show();
        screen.GetNode<Button>("Tabs/BetaLogs").Click();
        var logs = Path.GetDirectoryName(SessionFile())!;

        // A one-byte limit is below the size of any session log, so the export fails before
        // anything is written.
        _beta.MaxArchiveLogBytes = 1;
        Assert.Equal("Too many logs to pack. Please contact the test organizer.", Export(screen));
        // 1 << 20 is 1,048,576 bytes, a limit the small logs here stay under, so the next failure
        // comes from the bad file alone.
        _beta.MaxArchiveLogBytes = 1 << 20;
        File.WriteAllText(Path.Combine(logs, "bad.jsonl"), "not json\n");
        Assert.Equal("A log file could not be read. Please contact the test organizer.", Export(screen));
        File.Delete(Path.Combine(logs, "bad.jsonl"));
        // No export has succeeded in this test, so beta_exports does not exist yet; a plain file
        // with that name stops the ZIP from being saved.
        File.WriteAllText(Path.Combine(_temp.Path, "beta_exports"), "");
        Assert.Equal("Could not save the ZIP. Check free space and folder permissions, then try again.", Export(screen));
        Assert.True(screen.GetNode<Button>("BetaLogs/Actions/ShowFile").Disabled);
        // This export is started on the runtime, not through the button, with a token that is
        // already cancelled. The status label still changes, so the screen follows the runtime's
        // exports and not only its own clicks.
        var cancelled = _beta.ExportAsync(new CancellationToken(true));
        StepUntil(() => cancelled.IsCompleted);
        Assert.Equal("Packing timed out or was cancelled. Please try again.", screen.GetNode<Label>("BetaLogs/Status").Text);

        // Without session files there is nothing to pack, and recording stops for the rest of the run.
        Directory.Delete(logs, true);
        Assert.Equal("No recorded sessions are available yet.", Export(screen));
        // Clicking the Guide tab records a guide_open event. With the log folder deleted that
        // write fails, which stops recording and sets the warning on the beta logs tab.
        screen.GetNode<Button>("Tabs/Guide").Click();
        Assert.Equal("Log recording has stopped. You can still pack saved logs; some actions may be missing.", screen.GetNode<Label>("BetaLogs/Warning").Text);
    }

    /// <summary>Starts what the program starts and shows Settings through the navigator.</summary>
    private SettingsScreen Show()
    {
        // Awaits resume in the tree's frames, as on the engine's main thread (set here: the test
        // runner sets its own context after the constructor).
        SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
        _tree = new SceneTree();
        // Automated-test mode writes logs under beta_logs/test, the folder that SessionFile
        // searches.
        _beta = BetaTelemetryRuntime.Start(automatedTest: true);
        _ai = new AiUsageReceiverController();
        _tree.Root.AddChild(_ai);
        var host = new ScaledDesignScreenHost { Name = "FullScreenHost", Size = SettingsScreen.DesignSize };
        _tree.Root.AddChild(host);
        // Intents are appended to _intents, and Telemetry is the runtime's Events, which is how
        // guide_open reaches the session file.
        var navigator = new MainScreenNavigator(host, new MainScreenSceneRegistry().CreateFactory(), intent => _intents.Add(intent.Kind), new SilentSfx())
        {
            Telemetry = _beta.Events,
        };
        // Only the Settings screen is configured here: it gets the AI monitor first and then the
        // beta runtime.
        navigator.ScreenActivated += activated =>
        {
            if (activated is not SettingsScreen settings) return;
            settings.Configure(_ai.Monitor);
            settings.ConfigureBeta(_beta);
        };
        navigator.Show(MainScreenId.Settings);
        // IsType fails the test if another screen is active, and it returns the active screen as a
        // SettingsScreen.
        return Assert.IsType<SettingsScreen>(navigator.ActiveScreen);
    }

    private string Export(SettingsScreen screen)
    {
        screen.GetNode<Button>("BetaLogs/Actions/Export").Click();
        StepUntil(() => !_beta.Exporting);
        return screen.GetNode<Label>("BetaLogs/Status").Text;
    }

    /// <summary>
    /// Finds this run's log by its session ID; Single throws if no file or more than one file
    /// matches.
    /// </summary>
    private string SessionFile() => Directory.GetFiles(Path.Combine(_temp.Path, "beta_logs", "test"), $"*{_beta.SessionId}.jsonl").Single();

    /// <summary>
    /// Checks the condition before every step, so at most 3000 steps run before the test fails with
    /// "timed out". That is 48 seconds of simulated time at 0.016 s a step, plus about 15 seconds
    /// of sleep that gives work running off the main thread time to finish.
    /// </summary>
    private void StepUntil(Func<bool> done)
    {
        for (var frame = 0; !done(); frame++)
        {
            Assert.True(frame < 3000, "timed out");
            Thread.Sleep(5);
            _tree.Step(0.016);
        }
    }

    /// <summary>
    /// Plays nothing, so the navigator can run without audio.
    /// </summary>
    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
