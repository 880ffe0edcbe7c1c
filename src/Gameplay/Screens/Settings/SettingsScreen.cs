/*
 * Runs a settings screen with three sections: AI monitor setup, a tutorial image, and beta log
 * export. _Ready binds scene nodes and wires their signals. Refresh and RefreshBeta then copy
 * state from an AiReceiverMonitor and a BetaTelemetryRuntime into the controls; Configure and
 * ConfigureBeta can attach those sources later and rerun the refresh. Edits flow back through
 * SetEnabled, Connect and SetSlot, except while Refresh is writing controls. ShowSection swaps
 * visible panels and rebuilds a wrapping focus chain for the active section.
 */
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.App;
using MisaDex.Infrastructure.Persistence;
using Godot;

namespace MisaDex.Gameplay.Screens.Settings;

public partial class SettingsScreen : MainScreenBase
{
    public const string BackgroundAssetKey = "ui.screen.settings.background";
    public const string TutorialAssetKey = "receiver.settings.tutorial";
    public static readonly Vector2 DesignSize = new(2560, 1440);
    public static readonly Rect2 GlassBounds = new(260, 160, 2005, 1065);
    /// <summary>
    /// Focus order for the AI monitor section, filled in _Ready: three tabs, each provider's toggle
    /// and connect button, each slot's source and metric pickers, then back, 14 controls in total.
    /// </summary>
    private readonly List<Control> _focus = [];
    /// <summary>
    /// Indexed by provider position in Providers, so 0 is codex and 1 is claude.
    /// </summary>
    private readonly CheckButton[] _toggles = new CheckButton[2];
    private readonly Button[] _connect = new Button[2];
    private readonly Label[] _statuses = new Label[2];
    /// <summary>
    /// Indexed by slot, 0 to 2, matching the Slot1 to Slot3 rows.
    /// </summary>
    private readonly OptionButton[] _sources = new OptionButton[3];
    private readonly OptionButton[] _metrics = new OptionButton[3];
    /// <summary>
    /// Internal setters let other code replace the clipboard and file-manager calls made by the
    /// beta buttons.
    /// </summary>
    internal Action<string> CopyText { get; set; } = DisplayServer.ClipboardSet;
    internal Func<string, Error> ShowFile { get; set; } = path => OS.ShellShowInFileManager(path, true);
    /// <summary>
    /// Order matters: index 0 and 1 must match the Codex and Claude rows, and the item order of
    /// every source picker.
    /// </summary>
    private static readonly string[] Providers = ["codex", "claude"];

    /// <summary>
    /// Each metric picker index is cast straight to AiSlotMetric and back, so this order must
    /// follow that enum's values.
    /// </summary>
    private static readonly string[] MetricNames =
    [
        "Remaining quota (lowest)", "Short-window remaining", "Weekly remaining", "Today tokens (local)", "Total tokens", "Data status",
    ];

    private AiReceiverMonitor? _monitor;
    public override MainScreenId ScreenId => MainScreenId.Settings;
    private ReceiverSurfaceShell _shell = null!;
    private Label _notice = null!;
    private Button _aiEntry = null!;
    private Button _guideEntry = null!;
    private Button _betaEntry = null!;
    private BetaTelemetryRuntime? _beta;
    private Label _betaStatus = null!;
    private Button _copyId = null!;
    private Button _exportLogs = null!;
    private Button _showLogs = null!;
    private Button _back = null!;
    /// <summary>
    /// True while Refresh pushes settings into controls, so change handlers don't write those
    /// values back to the monitor.
    /// </summary>
    private bool _refreshing;

    public override void _Ready()
    {
        LoadTextureOrHide("Background", BackgroundAssetKey);
        _shell = GetNode<ReceiverSurfaceShell>("SurfaceShell");
        _shell.BackRequested += GoBack;
        _aiEntry = GetNode<Button>("Tabs/AiMonitor");
        _guideEntry = GetNode<Button>("Tabs/Guide");
        _betaEntry = GetNode<Button>("Tabs/BetaLogs");
        _back = GetNode<Button>("SurfaceShell/BackButton");
        _aiEntry.Pressed += () => ShowSection(Section.AiMonitor);
        _guideEntry.Pressed += () => ShowSection(Section.Guide);
        _betaEntry.Pressed += () => ShowSection(Section.BetaLogs);
        _focus.Add(_guideEntry);
        _focus.Add(_aiEntry);
        _focus.Add(_betaEntry);
        _betaStatus = GetNode<Label>("BetaLogs/Status");
        _copyId = GetNode<Button>("BetaLogs/Actions/CopyId");
        _exportLogs = GetNode<Button>("BetaLogs/Actions/Export");
        _showLogs = GetNode<Button>("BetaLogs/Actions/ShowFile");
        _copyId.Pressed += () =>
        {
            if (_beta?.PlayerId is null) return;
            CopyText(_beta.PlayerId);
            _betaStatus.Text = "Player ID copied. Paste it into your feedback form.";
        };
        _exportLogs.Pressed += ExportLogs;
        _showLogs.Pressed += () =>
        {
            var path = _beta?.LastExport?.FilePath;
            if (path is not null && ShowFile(path) != Error.Ok)
                _betaStatus.Text = "Could not open the folder. Your ZIP is saved at the location below.";
        };
        // Runs before any runtime may be configured, so the labels start in their unavailable
        // state.
        RefreshBeta();
        _notice = GetNode<Label>("Content/Notice");
        for (int index = 0; index < 2; index++)
        {
            // Copied to a per-iteration local so each lambda keeps its own provider id.
            var provider = Providers[index];
            var path = $"Content/Providers/{(index == 0 ? "Codex" : "Claude")}";
            _toggles[index] = GetNode<CheckButton>($"{path}/Enabled");
            _connect[index] = GetNode<Button>($"{path}/Connect");
            _statuses[index] = GetNode<Label>($"{path}/Status");
            _toggles[index].Toggled += value =>
            {
                // Skipped during Refresh and ignored when no monitor is attached.
                if (!_refreshing) _monitor?.SetEnabled(provider, value, DateTimeOffset.UtcNow);
            };
            _connect[index].Pressed += () => _monitor?.Connect(provider, DateTimeOffset.UtcNow);
            _focus.Add(_toggles[index]);
            _focus.Add(_connect[index]);
        }
        for (int index = 0; index < 3; index++)
        {
            // The for-loop variable is shared across iterations, so capturing index directly would
            // leave every handler seeing 3.
            var slot = index;
            var row = $"Content/Slots/Slot{index + 1}";
            _sources[index] = GetNode<OptionButton>($"{row}/Source");
            _metrics[index] = GetNode<OptionButton>($"{row}/Metric");
            // Item 0 is codex and item 1 is claude, matching Providers for ChangeSlot and Refresh.
            _sources[index].AddItem("CODEX");
            _sources[index].AddItem("CLAUDE (tokens: local)");
            foreach (var metric in MetricNames)
                _metrics[index].AddItem(metric);
            _sources[index].ItemSelected += _ => ChangeSlot(slot);
            _metrics[index].ItemSelected += _ => ChangeSlot(slot);
            _focus.Add(_sources[index]);
            _focus.Add(_metrics[index]);
        }
        _focus.Add(_back);
        // Refresh fills the controls before ShowSection builds the focus chain and grabs focus.
        Refresh();
        ShowSection(Section.AiMonitor);
    }

    private enum Section { AiMonitor, Guide, BetaLogs }

    private void ShowSection(Section section)
    {
        // Recorded on every switch to the guide, including repeats.
        if (section == Section.Guide)
            RecordInteraction("guide_open");
        GetNode<Control>("Content").Visible = section == Section.AiMonitor;
        GetNode<Control>("Guide").Visible = section == Section.Guide;
        GetNode<Control>("BetaLogs").Visible = section == Section.BetaLogs;
        if (section == Section.BetaLogs) RefreshBeta();
        if (section == Section.Guide)
        {
            var tutorial = GetNode<TextureRect>("Guide/Tutorial");
            // The texture load is retried on each guide visit while it is still missing; the
            // Unavailable label shows if it stays null.
            if (tutorial.Texture is null) { tutorial.Visible = true; LoadTextureOrHide("Tutorial", TutorialAssetKey); }
            GetNode<Label>("Guide/Unavailable").Visible = tutorial.Texture is null;
        }
        _aiEntry.SetPressedNoSignal(section == Section.AiMonitor);
        _guideEntry.SetPressedNoSignal(section == Section.Guide);
        _betaEntry.SetPressedNoSignal(section == Section.BetaLogs);
        IReadOnlyList<Control> focus = section switch
        {
            Section.AiMonitor => _focus,
            Section.BetaLogs => [_guideEntry, _aiEntry, _betaEntry, _copyId, _exportLogs, _showLogs, _back],
            _ => [_guideEntry, _aiEntry, _betaEntry, _back],
        };
        // Neighbours wrap around: in the four-control guide list, index 3's next is (3+1)%4 = 0
        // and index 0's previous is (0+4-1)%4 = 3.
        for (int index = 0; index < focus.Count; index++)
        {
            focus[index].FocusNext = focus[index].GetPathTo(focus[(index + 1) % focus.Count]);
            focus[index].FocusPrevious = focus[index].GetPathTo(focus[(index + focus.Count - 1) % focus.Count]);
        }
        // Hands the chain's ends to the shell so focus can also move across its controls.
        _shell.ExtendFocusChain(focus[^1], focus[0]);
        (section == Section.Guide ? _guideEntry : section == Section.AiMonitor ? _aiEntry : _betaEntry).GrabFocus();
    }

    internal void ConfigureBeta(BetaTelemetryRuntime runtime)
    {
        // The old runtime is unsubscribed first, so swapping or re-passing a runtime never leaves
        // two handlers attached.
        if (_beta is not null) _beta.SubmissionChanged -= RefreshBeta;
        _beta = runtime;
        if (_beta is not null) _beta.SubmissionChanged += RefreshBeta;
        // Before _Ready the node fields are unset, so the first draw waits for _Ready.
        if (IsNodeReady()) RefreshBeta();
    }

    private async void ExportLogs()
    {
        // No labels change here; the beta view is redrawn only through RefreshBeta, from
        // SubmissionChanged, ConfigureBeta or opening the section.
        if (_beta is null) return;
        await _beta.ExportAsync();
    }

    private void RefreshBeta()
    {
        GetNode<Label>("BetaLogs/PlayerId").Text = "PLAYER ID   " + (_beta?.PlayerId ?? "UNAVAILABLE");
        GetNode<Label>("BetaLogs/Scope").Text = _beta?.LogScope switch
        {
            "player" => "BETA TEST",
            "debug" => "DEVELOPMENT LOGS - not player test data",
            "test" => "AUTOMATED TEST LOGS - not player test data",
            _ => "Logging is unavailable in this preview.",
        };
        _copyId.Disabled = _beta?.PlayerId is null;
        // Enabled only when CanExport is exactly true and no export is running; a null runtime
        // disables it.
        _exportLogs.Disabled = _beta?.CanExport != true || _beta.Exporting;
        _exportLogs.Text = _beta?.Exporting ?? false ? "PACKING..." : "CREATE LOG ZIP";
        var export = _beta?.LastExport;
        _showLogs.Disabled = export?.FilePath is null;
        GetNode<Label>("BetaLogs/Location").Text = export?.FilePath ?? "";
        // Message priority: a running export first, then any failure code, then success when a
        // path exists, then the default instructions. Any unlisted non-null failure code gets the
        // generic save message.
        _betaStatus.Text = _beta?.Exporting ?? false
            ? "Packing your logs. You can keep playing."
            : export?.FailureCode switch
            {
                "archive_too_large" => "Too many logs to pack. Please contact the test organizer.",
                "invalid_log" => "A log file could not be read. Please contact the test organizer.",
                "no_logs" => "No recorded sessions are available yet.",
                "cancelled" => "Packing timed out or was cancelled. Please try again.",
                not null => "Could not save the ZIP. Check free space and folder permissions, then try again.",
                _ when export?.FilePath is not null => $"ZIP ready: {export.Sessions} session(s). Send this file with your feedback." + (export.TrimmedSessions > 0 ? " Incomplete final lines were omitted." : ""),
                _ => "Copy your ID into the feedback form, then create a ZIP to send to the test organizer.",
            };
        GetNode<Label>("BetaLogs/Warning").Text =
            _beta?.RecordingFailure is not null ? "Log recording has stopped. You can still pack saved logs; some actions may be missing." : "";
    }

    /// <summary>
    /// Same swap-and-resubscribe pattern as ConfigureBeta, for the monitor's Changed event.
    /// </summary>
    internal void Configure(AiReceiverMonitor monitor)
    {
        if (_monitor is not null) _monitor.Changed -= Refresh;
        _monitor = monitor;
        if (_monitor is not null) _monitor.Changed += Refresh;
        if (IsNodeReady()) Refresh();
    }

    private void ChangeSlot(int index)
    {
        if (_refreshing || _monitor is null) return;
        // Source index picks the provider id from Providers, and the metric index is cast to the
        // enum.
        _monitor.SetSlot(index, new AiSlotBinding(Providers[_sources[index].Selected], (AiSlotMetric)_metrics[index].Selected));
    }

    private void Refresh()
    {
        _refreshing = true;
        var settings = _monitor?.Settings ?? AiReceiverSettings.Default;
        // Toggle state comes from saved settings, while its ON/OFF text, button visibility and
        // status come from the live view.
        for (int index = 0; index < 2; index++)
        {
            var view = _monitor?.View(Providers[index]);
            _toggles[index].SetPressedNoSignal(settings.Provider(Providers[index]).Enabled);
            _toggles[index].Text = Providers[index].ToUpperInvariant() + (view?.Enabled == true ? "   ON" : "   OFF");
            _toggles[index].Disabled = _monitor is null;
            _connect[index].Visible = view?.Enabled ?? false;
            _connect[index].Disabled = view is null || view.Busy;
            // A busy view shows CONNECTING...; a CONNECTED status shows REFRESH; otherwise it
            // shows e.g. CONNECT CODEX.
            _connect[index].Text = view?.Busy == true ? "CONNECTING..." : view?.Status == "CONNECTED" ? "REFRESH" : "CONNECT " + Providers[index].ToUpperInvariant();
            _statuses[index].Text = view?.Status ?? "OFF";
        }
        for (int index = 0; index < 3; index++)
        {
            // Any provider id other than codex selects item 1.
            _sources[index].Select(settings.Slots[index].ProviderId == "codex" ? 0 : 1);
            _metrics[index].Select((int)settings.Slots[index].Metric);
            // Chained assignment disables both pickers whenever no monitor is attached.
            _sources[index].Disabled = _metrics[index].Disabled = _monitor is null;
        }
        _notice.Text = _monitor is null
            ? "Preview only. Open SYSTEM from the game to connect."
            : _monitor.Warning ?? "Changes saved automatically. Turn a provider off to pause monitoring.";
        // Reset at the end so later user edits reach the monitor again.
        _refreshing = false;
    }

    /// <summary>
    /// Every entry to the screen reopens the AI monitor section.
    /// </summary>
    public override void Enter() => ShowSection(Section.AiMonitor);

    public override void _UnhandledKeyInput(InputEvent inputEvent)
    {
        // Only a fresh Escape press counts; key-repeat echoes are ignored.
        if (inputEvent is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            GoBack();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _ExitTree()
    {
        // Detaches every handler added in _Ready, Configure and ConfigureBeta so the sources no
        // longer call into a removed node.
        if (_monitor is not null) _monitor.Changed -= Refresh;
        if (_shell is not null) _shell.BackRequested -= GoBack;
        if (_beta is not null) _beta.SubmissionChanged -= RefreshBeta;
    }

    private void GoBack() => RequestIntent(MainScreenIntentKind.ReturnToMain);
}
