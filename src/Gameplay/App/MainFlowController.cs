/*
 * Drives the receiver app's main flow as a Godot control. _Ready checks that storage is writable,
 * starts beta telemetry, builds the screen navigator, and wires the AI usage receiver, story
 * runtime, purchase session and startup video. It then plays the opening once or skips straight to
 * Main. Screens report user actions as MainScreenIntent values to HandleScreenIntent, which turns
 * each one into a story-runtime change, a screen swap, or the NavigationIntentRequested signal
 * used to exit or return to the desktop widget. Back navigation from a signal detail uses one-shot
 * flags and captured view state, which are cleared on every normal entry to Main; _ExitTree
 * removes the subscriptions made in _Ready.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Receiver;
using MisaDex.Gameplay.Screens.History;
using MisaDex.Gameplay.Screens.Likes;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Screens.Reason;
using MisaDex.Gameplay.Screens.Settings;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Gameplay.Widget;
using Godot;

namespace MisaDex.Gameplay.App;

public partial class MainFlowController : Control
{
    /// <summary>
    /// Raised only through RequestNavigation, which casts the MainNavigationIntent to int, so
    /// listeners must cast it back.
    /// </summary>
    [Signal]
    public delegate void NavigationIntentRequestedEventHandler(int intent);

    /// <summary>
    /// Read once in _Ready and handed to BetaTelemetryRuntime.Start; it has no effect when
    /// BetaRuntimeOverride is set, because Start is then never called.
    /// </summary>
    internal BetaTelemetry TelemetryOverride { get; set; }

    /// <summary>
    /// When set before _Ready, this runtime is used as is and no new beta runtime is started.
    /// </summary>
    internal BetaTelemetryRuntime BetaRuntimeOverride { get; set; }

    /// <summary>
    /// Constant false, so every check against it takes the normal path: events come from the beta
    /// log, export survey stays enabled, pages are named by screen id, and the purchase ending can
    /// run on Main.
    /// </summary>
    private bool IsReasoningTestActive => false;

    /// <summary>
    /// Falls back to BetaTelemetry.Disabled before _Ready creates the beta log, or when the log
    /// exposes no events, so callers may record at any time.
    /// </summary>
    internal BetaTelemetry Telemetry => IsReasoningTestActive ? BetaTelemetry.Disabled : _betaLog?.Events ?? BetaTelemetry.Disabled;

    /// <summary>
    /// Dismisses the purchase session before stopping the log with rethrow set, so stop failures
    /// reach the awaiting caller; before _Ready it returns an already completed task.
    /// </summary>
    internal Task FinishBetaLogAsync()
    {
        _purchaseIntent?.Dismiss();
        return _betaLog?.StopAsync(true) ?? Task.CompletedTask;
    }

    /// <summary>
    /// True until the opening finishes or is skipped; EnterMainFromDesktop replays the video while
    /// it is set, and HandleStartupCompleted uses it to run only once.
    /// </summary>
    private bool _startupPending = true;
    /// <summary>
    /// Ring offsets captured from the history screen when it opens a signal detail, and restored on
    /// every ShowHistory; all three start at zero.
    /// </summary>
    private int[] _historyRingOffsets = new int[3];
    /// <summary>
    /// One-shot back flags, read by ReturnToMain in the order history, likes, reason and cleared as
    /// they are used.
    /// </summary>
    private bool _returnToHistory;
    private bool _returnToLikes;
    /// <summary>
    /// Captured when likes opens a detail; applied only when ShowLikes is called with restoreView.
    /// </summary>
    private LikesScreen.ViewState _likesViewState;
    private bool _returnToReason;
    private ReasonScreen.ViewState _reasonViewState;
    /// <summary>
    /// Created in _Ready; the null-conditional uses let _Notification, FinishBetaLogAsync and
    /// _ExitTree run before it exists.
    /// </summary>
    private BetaTelemetryRuntime _betaLog;
    /// <summary>
    /// Optional child; when it is absent, the content version is never reported to telemetry.
    /// </summary>
    private RuntimeContentController _runtimeContent;
    private PurchaseIntentSession _purchaseIntent;
    /// <summary>
    /// Non-null exactly while the purchase panel is open; it blocks a second panel and stops
    /// EnterMainFromDesktop before it re-enters Main.
    /// </summary>
    private PurchaseIntentPanel _purchasePanel;
    /// <summary>
    /// Focus owner at the moment the panel opened, given focus again on close only if that control
    /// is still valid and visible.
    /// </summary>
    private Control _purchasePreviousFocus;

    private MainScreenNavigator _screenNavigator;
    private IReceiverSfx _sfx;
    private AiUsageReceiverController _aiUsageReceiver;
    private EdgePanelWindow _edgePanel;
    private SignalDetailPresenter _signalDetailPresenter;
    private ReceiverShell _receiverShell;
    private StoryRuntimeManager _storyRuntime;
    private StartupVideoScreen _startupVideo;
    /// <summary>
    /// When set before _Ready, it replaces the ReceiverSfx child node as the sound source.
    /// </summary>
    internal IReceiverSfx SfxOverride { get; set; }
    /// <summary>
    /// When set, it goes to the story runtime, skips the portable storage check, and its presence
    /// is passed as a flag to BetaTelemetryRuntime.Start.
    /// </summary>
    internal StoryProgressJsonStore StoryProgressStore { get; set; }

    // The welcome video is an opening presentation, not a gameplay story/history item.
    private MainSessionState _sessionState = new MainSessionState(new[]
    {
        new StorySignalDefinition(
            0,
            "welcome-video",
            "WELCOME",
            "WELCOME TRANSMISSION",
            StorySignalKind.Video,
            "video.system.welcome_intro")
    });

    /// <summary>
    /// Order matters here: telemetry starts before any sound or screen, the navigator exists before
    /// the AI usage snapshot and the detail presenter, and the story runtime is configured before
    /// the purchase session, the indicator refresh and the opening decision.
    /// </summary>
    public override void _Ready()
    {
        // The pocket release refuses to silently lose its only save file.
        if (StoryProgressStore == null && PortablePlayerData.Enabled && OS.HasFeature("macos"))
            try { PortablePlayerData.CheckWritable(PortablePlayerData.Directory); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // With portable data on macOS and no injected store, an unwritable data directory
                // shows an alert and quits with exit code 1 before anything else starts;
                // exceptions other than IO and access errors propagate.
                GD.PushError($"Player data storage is unavailable: {exception.Message}");
                OS.Alert(PortablePlayerData.MacStorageFailureMessage, "深空接收机：无法保存进度");
                GetTree().Quit(1);
                return;
            }

        // Start before any audible or recordable surface activates.
        _betaLog = BetaRuntimeOverride ?? BetaTelemetryRuntime.Start(StoryProgressStore != null, TelemetryOverride);
        // Seeds the foreground state from current window focus; _Notification keeps it up to date
        // afterwards.
        _betaLog.SetForeground(GetWindow().HasFocus());
        _runtimeContent = GetNodeOrNull<RuntimeContentController>("RuntimeContent");
        if (_runtimeContent != null)
        {
            _runtimeContent.NoticeChanged += HandleBetaContentNotice;
            // Reports the mounted release now; HandleBetaContentNotice reports it again after each
            // change notice.
            _betaLog.SetContentVersion(_runtimeContent.MountedReleaseId);
        }
        _sfx = SfxOverride ?? GetNode<ReceiverSfxManager>("ReceiverSfx");
        _receiverShell = GetNode<ReceiverShell>("ReceiverShell");
        var fullScreenHost = GetNode<ScaledDesignScreenHost>("FullScreenHost");

        var screenRegistry = GetNode<MainScreenSceneRegistry>("MainScreenScenes");
        var screenFactory = screenRegistry.CreateFactory();
        screenFactory.ValidateAllConfigured();
        _screenNavigator = new MainScreenNavigator(
            fullScreenHost,
            screenFactory,
            HandleScreenIntent,
            _sfx);
        // Read after _betaLog is assigned, so the navigator gets the beta event sink instead of
        // Disabled.
        _screenNavigator.Telemetry = Telemetry;
        _screenNavigator.ScreenActivated += HandleScreenActivated;

        _aiUsageReceiver = GetNode<AiUsageReceiverController>("AiUsageReceiver");
        _aiUsageReceiver.SummaryChanged += HandleAiUsageSummaryChanged;
        _edgePanel = GetNode<EdgePanelWindow>("WidgetWindow");
        // Push the startup snapshot before the first window-level transition can expose stale or animated state.
        // Offline never means zero usage; the receiver shows an explicit unavailable value.
        HandleAiUsageSummaryChanged(_aiUsageReceiver.CurrentSummary);
        // The lambda reads the _storyRuntime field each time it is called, so it must not be
        // called before the story runtime is assigned just below.
        _signalDetailPresenter = new SignalDetailPresenter(
            _screenNavigator,
            _receiverShell,
            _sessionState,
            signalId => _storyRuntime.HasModelDecrypted(signalId));

        _storyRuntime = GetNode<StoryRuntimeManager>("StoryRuntime");
        _storyRuntime.Telemetry = Telemetry;
        // With bundled content, the catalog is loaded under the project's pacing setting, and an
        // offline progress store is created at the injected store's path (null when none is
        // injected). Otherwise the runtime takes the session state and the injected store
        // directly.
        if (BundledRuntimeContent.IsEnabled)
        {
            var pacingMode = StoryPacing.ReadProjectSetting();
            var catalog = StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", pacingMode);
            var progressStore = OfflineTestStoryProgress.CreateStore(StoryProgressStore?.Path);
            _storyRuntime.Configure(catalog, _sessionState, progressStore, pacingMode);
            GD.Print($"Offline beta story progress ready: stories={_storyRuntime.SavedReceivedStories.Count}");
        }
        else
        {
            _storyRuntime.Configure(_sessionState, StoryProgressStore);
        }
        // Needs the configured story runtime and the resolved telemetry sink, so it is built only
        // after both exist.
        _purchaseIntent = new PurchaseIntentSession(_storyRuntime, Telemetry);
        _receiverShell.LinkRequested += HandleLinkRequested;
        _storyRuntime.StoryAvailable += HandleStoryAvailable;
        _storyRuntime.StoryReceived += HandleStoryReceived;
        // Starts with the ticket hidden; HandleStoryReceived enables it once a signal with
        // Sequence above zero is received.
        _receiverShell.SetTicketAvailable(false);
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);

        _startupVideo = fullScreenHost.GetNode<StartupVideoScreen>("StartupVideoScreen");
        _startupVideo.Telemetry = Telemetry;
        _startupVideo.Completed += HandleStartupCompleted;
        // The startup video's surface also shows pending-story state, so it is refreshed before
        // the opening appears.
        RefreshStoryIndicator();

        // Reveal only the opening host. Gameplay screens and story progress stay out of the
        // input/audio/window path until HandleStartupCompleted fires.
        fullScreenHost.Visible = true;
        // If an earlier launch already recorded the opening as started, the video is skipped and
        // Main opens at once. Otherwise the start is saved before playback; a save failure only
        // warns, so the opening may replay next launch.
        if (_storyRuntime.HasStartedOpening)
        {
            HandleStartupCompleted();
        }
        else
        {
            _betaLog.SetPage("Opening", null);
            // Commit before presentation makes elapsed work conservatively charged to the session.
            try { _storyRuntime.MarkOpeningStarted(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            { GD.PushWarning("Opening playback could not be saved; it may replay next launch: " + exception.Message); }
            _startupVideo.Enter();
        }
    }

    /// <summary>
    /// Every step is null-guarded because _Ready may have quit early. The purchase session is
    /// dismissed, the log is stopped, the video and active screen are detached, subscriptions are
    /// removed, and gameplay is marked inactive.
    /// </summary>
    public override void _ExitTree()
    {
        _purchaseIntent?.Dismiss();
        if (_runtimeContent != null) _runtimeContent.NoticeChanged -= HandleBetaContentNotice;
        // Not awaited, and rethrow is false, so a stop failure cannot escape while the node leaves
        // the tree.
        _betaLog?.StopAsync(rethrow: false);
        if (_startupVideo != null)
        {
            _startupVideo.Completed -= HandleStartupCompleted;
            _startupVideo.Exit();
        }
        _screenNavigator?.DetachActiveScreen();
        if (_screenNavigator != null)
        {
            _screenNavigator.ScreenActivated -= HandleScreenActivated;
        }
        if (_aiUsageReceiver != null)
        {
            _aiUsageReceiver.SummaryChanged -= HandleAiUsageSummaryChanged;
        }
        if (_receiverShell != null)
        {
            _receiverShell.LinkRequested -= HandleLinkRequested;
        }
        if (_storyRuntime != null)
        {
            _storyRuntime.SetGameplayActive(false);
            _storyRuntime.StoryAvailable -= HandleStoryAvailable;
            _storyRuntime.StoryReceived -= HandleStoryReceived;
        }
    }

    /// <summary>
    /// Central dispatcher for screen events; intents that need a signal fail through RequireSignal
    /// before any state changes.
    /// </summary>
    private void HandleScreenIntent(MainScreenIntent intent)
    {
        switch (intent.Kind)
        {
            case MainScreenIntentKind.ExitApplication:
                RequestNavigation(MainNavigationIntent.ExitApplication);
                break;
            case MainScreenIntentKind.ReturnToMain:
                // A back flag is used once: the screen it returns to goes back to Main next time.
                if (_returnToHistory) { _returnToHistory = false; ShowHistory(); }
                else if (_returnToLikes) { _returnToLikes = false; ShowLikes(true); }
                else if (_returnToReason) { _returnToReason = false; ShowReason(true); }
                else EnterMainReceiverState();
                break;
            // Only history, likes and reason set a back flag and capture their view. Other active
            // screens, such as a model detail, leave any existing flag as is, so ReturnToMain goes
            // to Main unless a flag is still set.
            case MainScreenIntentKind.OpenSignalDetail:
                var signal = RequireSignal(intent);
                LeaveMainReceiverState();
                switch (_screenNavigator.ActiveScreen)
                {
                    case HistoryScreen history: _returnToHistory = true; _historyRingOffsets = history.CaptureRingOffsets(); break;
                    case LikesScreen likes: _returnToLikes = true; _likesViewState = likes.CaptureViewState(); break;
                    case ReasonScreen reason: _returnToReason = true; _reasonViewState = reason.CaptureViewState(); break;
                }
                ShowSignalDetail(signal);
                break;
            case MainScreenIntentKind.ToggleFavorite:
                ApplyFavoriteIntent(RequireSignal(intent));
                break;
            case MainScreenIntentKind.CaptureProp:
                ApplyCapturePropIntent(RequireSignal(intent));
                break;
            case MainScreenIntentKind.OpenSystem:
                LeaveMainReceiverState();
                ShowScreen(MainScreenId.Settings);
                break;
            case MainScreenIntentKind.OpenReason:
                ShowReason();
                break;
            case MainScreenIntentKind.OpenLikes:
                ShowLikes();
                break;
            case MainScreenIntentKind.OpenHistory:
                ShowHistory();
                break;
            case MainScreenIntentKind.OpenReceive:
                // StoryReceived opens the received signal's detail.
                _storyRuntime.AcceptPendingStory();
                break;
            case MainScreenIntentKind.ShowEdgeWidget:
                RequestNavigation(MainNavigationIntent.ReturnToWidget);
                break;
            // Opens the export purchase panel for this signal's asset; it is ignored while a panel
            // is already open.
            case MainScreenIntentKind.SurveyAssetExport:
                ShowPurchasePanel(ending: false, RequireSignal(intent));
                break;
            case MainScreenIntentKind.ReceiveReasoningReward:
                _storyRuntime.AcceptReasoningReward(RequireSignal(intent).Id);
                break;
            case MainScreenIntentKind.DecryptModel:
                ApplyModelDecryptionIntent(RequireSignal(intent));
                break;
        }
    }

    /// <summary>
    /// Acts only when the active model detail screen targets this card. An
    /// InvalidOperationException from the runtime shows the receive-first message, an IO or access
    /// failure shows a retry message and logs the exception type, and any other exception
    /// propagates.
    /// </summary>
    private void ApplyCapturePropIntent(StorySignalDefinition card)
    {
        if (_screenNavigator.ActiveScreen is not ModelDetailScreen screen || !screen.IsSnapshotTarget(card)) return;
        try
        {
            _storyRuntime.CaptureProp(card.SourceStoryId, card.AssetKey, out _);
            screen.ShowSnapshotResult(card, null);
        }
        catch (InvalidOperationException)
        {
            screen.ShowSnapshotResult(card, "RECEIVE SIGNAL FIRST");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            screen.ShowSnapshotResult(card, "COULD NOT SAVE — PLEASE TRY AGAIN");
            GD.PushWarning("Prop capture save failed: " + exception.GetType().Name);
        }
    }

    private void ShowScreen(MainScreenId screenId)
    {
        _screenNavigator.Show(screenId);
    }

    /// <summary>
    /// Runs each time the navigator activates a screen and pushes the current state into it. That
    /// state covers the survey flag, the telemetry page (with the signal id only when one is
    /// configured), the paper sound for history or likes, story and reasoning availability,
    /// settings wiring, and the AI usage summary (Offline when there is no receiver).
    /// </summary>
    private void HandleScreenActivated(MainScreenBase screen)
    {
        if (screen is SignalScreenBase signalScreen)
            signalScreen.ExportSurveyEnabled = !IsReasoningTestActive;
        _betaLog?.SetPage(IsReasoningTestActive ? "DebugReasoning" : screen.ScreenId.ToString(),
            !IsReasoningTestActive && screen is SignalScreenBase { HasConfiguredSignal: true } configured ? configured.Signal.Id : null);
        if (screen.ScreenId is MainScreenId.History or MainScreenId.Likes)
        {
            // Recursive search with owned set to false, so nodes added at runtime without an owner
            // are also found; the sound plays only if the paper has a texture and is visible.
            var paper = screen.FindChild("InformationPaper", true, false) as TextureRect;
            if (paper is { Texture: not null } && paper.IsVisibleInTree())
            {
                _sfx.Play(ReceiverSfx.PaperAcquire);
            }
        }
        screen.ApplyStoryAvailability(_storyRuntime?.HasPendingStory == true);
        (screen as MainScreen)?.ApplyReasoningAvailability(_storyRuntime?.IsReasoningRequired == true);
        if (screen is SettingsScreen settings)
        {
            settings.Configure(_aiUsageReceiver?.Monitor);
            settings.ConfigureBeta(_betaLog);
        }
        screen.ApplyAiUsageSummary(_aiUsageReceiver?.CurrentSummary ?? AiUsageReceiverSummary.Offline);
    }

    /// <summary>
    /// A null summary is treated as Offline and pushed to both the active screen and the edge
    /// panel; either may be absent.
    /// </summary>
    private void HandleAiUsageSummaryChanged(
        AiUsageReceiverSummary summary)
    {
        summary ??= AiUsageReceiverSummary.Offline;
        _screenNavigator?.ActiveScreen?.ApplyAiUsageSummary(summary);
        _edgePanel?.ApplyAiUsageSummary(summary);
    }

    /// <summary>Reads a navigation intent's required signal payload without repeating null checks at every screen event.</summary>
    private static StorySignalDefinition RequireSignal(
        MainScreenIntent intent)
    {
        return intent.Signal ?? throw new InvalidOperationException($"Screen intent {intent.Kind} requires a Signal payload.");
    }

    /// <summary>App-controlled desktop restart entry.</summary>
    public void EnterMainFromDesktop()
    {
        // While the opening is still pending, only the startup video is re-entered. While a
        // purchase panel is open, indicators resume but Main is not re-entered. Otherwise Main is
        // entered, and entered again explicitly if it was already active.
        _betaLog?.SetMainVisible(true);
        SetStoryIndicatorSuspended(false);
        if (_startupPending)
        {
            _startupVideo?.Enter();
            return;
        }
        // Captured before EnterMainReceiverState, which switches to Main whatever screen was
        // active.
        var returnsToMain = _screenNavigator.ActiveScreen?.ScreenId == MainScreenId.Main;
        if (_purchasePanel != null) return;
        EnterMainReceiverState();
        if (returnsToMain) _screenNavigator.ActiveScreen?.Enter();
    }

    /// <summary>App-controlled transition into the desktop widget state.</summary>
    public void SuspendForWidget()
    {
        // Marks telemetry hidden, pauses indicators, exits the video and active screen, then saves
        // progress; a save failure only warns. _startupPending is left unchanged, so an unfinished
        // opening replays on return.
        _betaLog?.SetMainVisible(false);
        SetStoryIndicatorSuspended(true);
        _startupVideo?.Exit();
        _screenNavigator.ActiveScreen?.Exit();
        try { _storyRuntime.SaveNow(); }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        { GD.PushWarning("Progress could not be saved on the way to the widget: " + exception.Message); }
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
    }

    private void HandleLinkRequested()
    {
        RequestNavigation(MainNavigationIntent.ReturnToWidget);
    }

    /// <summary>
    /// The indicator on the active screen is optional (GetNodeOrNull), but the startup video, while
    /// it exists, must have one, since GetNode is used there.
    /// </summary>
    private void SetStoryIndicatorSuspended(
        bool suspended)
    {
        _screenNavigator?.ActiveScreen?.GetNodeOrNull<StoryArrivalIndicator>("SurfaceShell/StoryArrivalIndicator")
            ?.SetAnimationSuspended(suspended);
        _startupVideo?.GetNode<StoryArrivalIndicator>("SurfaceShell/StoryArrivalIndicator")
            .SetAnimationSuspended(suspended);
    }

    /// <summary>
    /// Broadcasts the pending-story flag to every surface that shows it: active screen, Main's
    /// reasoning state, edge panel and startup video shell.
    /// </summary>
    private void RefreshStoryIndicator()
    {
        var hasPending = _storyRuntime?.HasPendingStory == true;
        _screenNavigator?.ActiveScreen?.ApplyStoryAvailability(hasPending);
        if (_screenNavigator?.ActiveScreen is MainScreen mainScreen)
            mainScreen.ApplyReasoningAvailability(_storyRuntime?.IsReasoningRequired == true);
        _edgePanel?.ApplyStoryAvailability(hasPending);
        _startupVideo?.GetNode<ReceiverSurfaceShell>("SurfaceShell").ApplyStoryAvailability(hasPending);
    }

    /// <summary>
    /// A new story plays a notification, refreshes every indicator and switches the hardware to
    /// Incoming; Main restores the mode from HasPendingStory later.
    /// </summary>
    private void HandleStoryAvailable(
        StorySignalDefinition signal)
    {
        _sfx.Play(ReceiverSfx.MessageNotification);
        RefreshStoryIndicator();
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Incoming);
        GD.Print("Story available: signal=" + signal.Code + ", source=" +
            (signal.IsReasoningReward ? "reasoning" : "timer"));
    }

    /// <summary>
    /// Pauses gameplay and clears all back flags, so closing the detail goes straight to Main; text
    /// signals open with their text revealed.
    /// </summary>
    private void HandleStoryReceived(
        StorySignalDefinition signal)
    {
        _storyRuntime.SetGameplayActive(false);
        RefreshStoryIndicator();
        _returnToReason = false;
        _returnToHistory = false;
        _returnToLikes = false;
        // The welcome video defined in the session state has sequence 0, so receiving it never
        // enables the ticket.
        if (signal.Sequence > 0)
        {
            _receiverShell.SetTicketAvailable(true);
        }
        ShowSignalDetail(signal, revealText: signal.Kind == StorySignalKind.Text);
    }

    /// <summary>
    /// When the presenter cannot show the signal, a warning is logged and the flow falls back to
    /// Main; only a shown detail is reported to the purchase session.
    /// </summary>
    private void ShowSignalDetail(
        StorySignalDefinition signal,
        bool preview = false,
        bool revealText = false)
    {
        if (_signalDetailPresenter.TryShow(signal, preview, revealText))
        {
            _purchaseIntent.ObserveDetail(signal, preview);
            return;
        }
        GD.PushWarning(
            $"Signal detail is deferred pending the new page design: " +
            $"kind={signal.Kind}, id={signal.Id}.");
        EnterMainReceiverState();
    }

    /// <summary>
    /// Ignored unless the active signal screen shows the same signal id. When favoriting is refused
    /// or saving fails, the screen is reset to the session's stored favorite state and shows an
    /// error; a refusal is also recorded as not_received.
    /// </summary>
    private void ApplyFavoriteIntent(
        StorySignalDefinition signal)
    {
        if (_screenNavigator.ActiveScreen is not SignalScreenBase screen
            || !screen.HasConfiguredSignal
            || screen.Signal.Id != signal.Id)
        {
            return;
        }
        if (!_storyRuntime.CanFavorite(signal.Id))
        {
            screen.ApplyFavoriteState(_sessionState.IsFavorite(signal));
            screen.ShowFavoriteError("RECEIVE THIS SIGNAL BEFORE SAVING FAVORITES");
            Telemetry.Record("favorite_result", null, signal.Id, "not_received", null);
            return;
        }
        try
        {
            var favorite = _storyRuntime.ToggleFavorite(signal);
            screen.ApplyFavoriteState(favorite);
            GD.Print($"Favorite saved: signal={signal.Code}, favorite={favorite}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            screen.ApplyFavoriteState(_sessionState.IsFavorite(signal));
            screen.ShowFavoriteError("COULD NOT SAVE FAVORITES — PLEASE TRY AGAIN");
            GD.PushWarning("Favorite save failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// Same target check and error mapping as prop capture: InvalidOperationException means not
    /// received, IO or access failures ask for a retry, and other exceptions propagate.
    /// </summary>
    private void ApplyModelDecryptionIntent(StorySignalDefinition signal)
    {
        if (_screenNavigator.ActiveScreen is not ModelDetailScreen screen
            || !screen.IsDecryptionSaveTarget(signal))
        {
            return;
        }
        try
        {
            _storyRuntime.MarkModelDecrypted(signal.Id);
            screen.ShowDecryptionSaveResult(null);
        }
        catch (InvalidOperationException)
        {
            screen.ShowDecryptionSaveResult("RECEIVE SIGNAL FIRST");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            screen.ShowDecryptionSaveResult("COULD NOT SAVE — PLEASE TRY AGAIN");
            GD.PushWarning("Model decryption save failed: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// History is rebuilt from saved received stories on each visit, with demo placeholders off,
    /// and the last captured ring offsets (zeros before any capture) are restored.
    /// </summary>
    private void ShowHistory()
    {
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
        _screenNavigator.ShowConfigured<HistoryScreen>(MainScreenId.History, screen =>
        {
            screen.UseDemoPlaceholders = false;
            screen.Configure(_storyRuntime.SavedReceivedStories);
            screen.RestoreRingOffsets(_historyRingOffsets);
        });
    }

    /// <summary>
    /// Likes are rebuilt from the current favorites each time; a captured view is applied only on
    /// back navigation.
    /// </summary>
    private void ShowLikes(
        bool restoreView = false)
    {
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
        _screenNavigator.ShowConfigured<LikesScreen>(MainScreenId.Likes, screen =>
        {
            screen.UseDemoPlaceholders = false;
            screen.Configure(_storyRuntime.GetFavoriteStories());
            if (restoreView && _likesViewState != null)
            {
                screen.RestoreViewState(_likesViewState);
            }
        });
    }

    /// <summary>
    /// The save callback lets the reason screen persist tutorial progress through the story
    /// runtime; the view is restored only on back navigation when one was captured.
    /// </summary>
    private void ShowReason(
        bool restoreView = false)
    {
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
        _screenNavigator.ShowConfigured<ReasonScreen>(MainScreenId.Reason, screen =>
        {
            screen.Configure(_storyRuntime);
            screen.ConfigureTutorial(_storyRuntime.TutorialStep, _storyRuntime.ReasonRewardHintSeen,
                _storyRuntime.SaveReasonTutorialProgress);
            if (restoreView && _reasonViewState != null) screen.RestoreViewState(_reasonViewState);
        });
    }

    /// <summary>
    /// Guarded by _startupPending, so a late Completed event after the _Ready skip path does
    /// nothing. The video is freed and the field nulled, which turns later null-conditional calls
    /// on it into no-ops.
    /// </summary>
    private void HandleStartupCompleted()
    {
        if (!_startupPending)
        {
            return;
        }

        _startupPending = false;
        _startupVideo.Completed -= HandleStartupCompleted;
        _startupVideo.Visible = false;
        _startupVideo.QueueFree();
        _startupVideo = null;
        EnterMainReceiverState();

        GD.Print("Opening gate released; Main is ready.");
    }

    /// <summary>Mutually exclusive routine receiver state.</summary>
    private void EnterMainReceiverState()
    {
        // Every normal arrival to Main clears one-shot back navigation.
        _returnToReason = false;
        _returnToHistory = false;
        _returnToLikes = false;
        // When the purchase session says the ending is due, Main is shown with the ending panel,
        // which pauses gameplay, instead of resuming the receiver.
        if (!IsReasoningTestActive && _purchaseIntent?.ShouldEndOnMain == true)
        {
            ShowScreen(MainScreenId.Main);
            ShowPurchasePanel(ending: true);
            return;
        }
        // On first arrival Main is shown before gameplay is activated; the later ShowScreen runs
        // in every case.
        if (_screenNavigator.ActiveScreen is null) ShowScreen(MainScreenId.Main);
        _storyRuntime.SetGameplayActive(true);
        ShowScreen(MainScreenId.Main);
        _receiverShell.SetHardwareMode(_storyRuntime.HasPendingStory
            ? ReceiverHardwareMode.Incoming
            : ReceiverHardwareMode.Default);
    }

    /// <summary>Leaving Main releases HUD ownership and restores the default hardware appearance.</summary>
    private void LeaveMainReceiverState()
    {
        _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
    }

    /// <summary>
    /// The host reacts to this signal to exit or return to the widget; this class never performs
    /// those transitions itself.
    /// </summary>
    private void RequestNavigation(MainNavigationIntent intent)
    {
        EmitSignal(SignalName.NavigationIntentRequested, (int)intent);
        GD.Print($"Main navigation intent requested: {intent}");
    }

    /// <summary>
    /// The notice content is not used; the current mounted release id is read again on every
    /// notice.
    /// </summary>
    private void HandleBetaContentNotice(RuntimeContentNotice notice)
    {
        _betaLog?.SetContentVersion(_runtimeContent.MountedReleaseId);
    }

    /// <summary>
    /// Keeps telemetry's foreground flag in step with application focus after the initial value set
    /// in _Ready.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationApplicationFocusIn)
        {
            _betaLog?.SetForeground(true);
        }
        else if (what == NotificationApplicationFocusOut)
        {
            _betaLog?.SetForeground(false);
        }
    }

    /// <summary>
    /// Opens at most one panel. Begin gets a fixed offer id, the host screen id, and either a fixed
    /// ending key or the asset's key, so asset must be non-null when ending is false. The host is
    /// exited and its processing disabled, gameplay pauses only for the ending, and the panel gets
    /// close and exit callbacks.
    /// </summary>
    private void ShowPurchasePanel(
        bool ending,
        StorySignalDefinition asset = null)
    {
        if (_purchasePanel is not null) return;
        var host = _screenNavigator.ActiveScreen;
        var forcedOutcome = _purchaseIntent.Begin(
            ending ? "next_chapter_cny420_v1" : "current_asset_export_cny100_v1",
            host.ScreenId.ToString(),
            ending ? "story.ch01.signal28" : asset.AssetKey);
        _purchasePreviousFocus = GetViewport().GuiGetFocusOwner();
        host.Exit();
        host.ProcessMode = ProcessModeEnum.Disabled;
        if (ending) _storyRuntime.SetGameplayActive(false);
        _purchasePanel = GD.Load<PackedScene>("res://gameplay/screens/common/PurchaseIntentPanel.tscn").Instantiate<PurchaseIntentPanel>();
        GetNode<Control>("FullScreenHost").AddChild(_purchasePanel);
        _purchasePanel.Configure(_purchaseIntent, _betaLog, ending, forcedOutcome, asset, CloseExportSurvey,
            () => RequestNavigation(MainNavigationIntent.ExitApplication));
        _betaLog.SetPage(ending ? "ChapterCompletion" : "ExportSurvey", asset?.AssetKey);
    }

    /// <summary>
    /// Clears the field before freeing, so a repeated close returns early and a new panel can open.
    /// The host's processing is restored and it is re-entered, the earlier focus returns if still
    /// usable, and telemetry goes back to the host's page.
    /// </summary>
    private void CloseExportSurvey()
    {
        var panel = _purchasePanel;
        if (panel is null) return;
        _purchasePanel = null;
        panel.Hide();
        panel.QueueFree();
        var host = _screenNavigator.ActiveScreen;
        host.ProcessMode = ProcessModeEnum.Inherit;
        host.Enter();
        if (GodotObject.IsInstanceValid(_purchasePreviousFocus) && _purchasePreviousFocus.IsVisibleInTree())
            _purchasePreviousFocus.GrabFocus();
        _betaLog.SetPage(host.ScreenId.ToString(), (host as SignalScreenBase)?.Signal.Id);
    }
}
