/*
 * Runs the model-detail screen: a 3D model viewer with a ring menu, prop snapshot capture, and an
 * optional tuning puzzle whose completion can be saved. Callers must use a Configure overload, and
 * ConfigureChaos if wanted, before the node enters the tree; _Ready then either hands the viewer
 * to a VdeChaosController or loads the scene directly. Enter and Exit flip _active, and nearly
 * every event funnels into HandleMenuStateChanged, which recomputes viewer activity, snapshot
 * availability, the retry panel and the focus chain. Work leaves as intents through RequestIntent,
 * and results come back through ShowSnapshotResult and ShowDecryptionSaveResult, which drop any
 * result whose target no longer matches.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Godot;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.ModelDetail.Motion;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.ModelDetail;

[SuppressMessage(
    "Maintainability",
    "CA1501:Avoid excessive inheritance",
    Justification = "Godot nodes intentionally preserve their framework inheritance depth.")]
public partial class ModelDetailScreen : SignalScreenBase
{
    public override MainScreenId ScreenId => MainScreenId.ModelDetail;
    public event Action? SnapshotRequested;
    /// <summary>
    /// Repeats the checks of UpdateSnapshotAvailability and also requires the button to be enabled
    /// right now, so it is only accurate after that method has run for the latest state; an unsaved
    /// persistent decryption blocks snapshots.
    /// </summary>
    public bool CanSnapshot => _active && HasConfiguredSignal &&
        (!_persistDecryption || _decryptionSaved) &&
        (_chaos?.ViewingAvailable ?? true) && _viewer?.FocusedPropAssetKey is not null &&
        _ringMenu?.State == ModelRingState.Closed && _snapshotButton is not null &&
        !_snapshotButton.Disabled;
    /// <summary>
    /// True only for the preview whose model scene and prop id still match.
    /// </summary>
    public bool IsSnapshotTarget(StorySignalDefinition card) =>
        CanSnapshot && card.IsPropCard && card.AssetKey == _viewer!.FocusedPropAssetKey &&
        card.SourceStoryId == (Signal.SourceStoryId ?? Signal.Id);

    /// <summary>
    /// Results whose card is no longer the focused target, or that arrive while the screen is
    /// inactive or the menu is open, are dropped silently.
    /// </summary>
    public void ShowSnapshotResult(StorySignalDefinition card, string? error = null)
    {
        if (!IsSnapshotTarget(card)) return;
        // Cancels any running preview animation and clears the old card, so a second result
        // replaces the first rather than stacking on it.
        ClearSnapshotPreview();
        _snapshotPreview!.Show();
        _snapshotError!.Visible = error is not null;
        _snapshotCheck!.Visible = error is null;
        if (error is null)
        {
            _snapshotCard!.Configure(card, false);
            // Focus and mouse input are switched off so the preview card is display-only and
            // cannot steal focus from the screen's own focus chain.
            _snapshotCard.FocusMode = FocusModeEnum.None;
            _snapshotCard.MouseFilter = MouseFilterEnum.Ignore;
            _snapshotRenderer!.Request(card, _snapshotCard);
        }
        else _snapshotError.GetNode<Label>("Message").Text = error;
        // The same animation plays for success and for error; only the visible child differs.
        _snapshotMotion.Play(_snapshotPreview);
    }

    /// <summary>
    /// Must be set by a Configure overload before _Ready, which throws otherwise.
    /// </summary>
    private ModelSceneDefinition? _definition;
    /// <summary>
    /// When non-null, _Ready builds the chaos controller, feedback and audio nodes; when null, the
    /// viewer loads the scene directly.
    /// </summary>
    private VdeChaosSettings? _chaosSettings;
    private bool _persistDecryption;
    /// <summary>
    /// Set when the puzzle is solved and a save is needed; cleared by a successful save, a new
    /// chaos session, or leaving the tree.
    /// </summary>
    private bool _decryptionPending;
    private bool _decryptionSaved;
    /// <summary>
    /// Guards RequestDecryptionSave against re-entry and keeps the retry button disabled while a
    /// request runs.
    /// </summary>
    private bool _decryptionSaveInFlight;
    /// <summary>
    /// A non-null message is what makes the retry panel visible in UpdateDecryptionSaveUi.
    /// </summary>
    private string? _decryptionSaveErrorMessage;
    /// <summary>
    /// Created lazily by EnsureDecryptionSaveError on the first failed save.
    /// </summary>
    private Control? _decryptionSaveError;
    private Button? _decryptionRetry;
    private VdeChaosController? _chaos;
    private VdeTuningFeedback? _tuningFeedback;
    private VdeTuningAudio? _tuningAudio;
    private StoryModelViewer? _viewer;
    private ModelSnapshotButton? _snapshotButton;
    private ReceiverSurfaceShell? _surfaceShell;
    private ModelRingMenu? _ringMenu;
    private readonly ModelSnapshotPreviewMotion _snapshotMotion = new();
    private bool _active;
    private Control? _snapshotPreview;
    private SignalPreviewCardButton? _snapshotCard;
    private Control? _snapshotError;
    private CanvasItem? _snapshotCheck;
    private StoryThumbnailRenderer? _snapshotRenderer;
    /// <summary>
    /// Holds the last logged "state-channel" key so repeated refreshes do not log the same menu
    /// state twice.
    /// </summary>
    private string? _loggedMenuState;
    public const float DisplaySafeInset = 8.0f;
    public static readonly Rect2 DisplayBounds = new(260, 160, 2005, 1065);
    /// <summary>
    /// Insets the 2005 by 1065 display by 8 on every side, giving an origin of (8, 8) and a size of
    /// 1989 by 1049; the origin is not offset by DisplayBounds' position, so these bounds are
    /// relative to the display area.
    /// </summary>
    public static readonly Rect2 ViewerBounds = new(
        DisplaySafeInset, DisplaySafeInset,
        DisplayBounds.Size.X - 2.0f * DisplaySafeInset,
        DisplayBounds.Size.Y - 2.0f * DisplaySafeInset);

    public override bool SupportsRingMenu => true;
    public override void ToggleRingMenu() => _ringMenu?.Toggle();

    /// <summary>
    /// Must run before _Ready, since _viewer is only assigned there. Persistent decryption also
    /// needs a configured non-prop signal, so call Configure(signal, ...) first.
    /// </summary>
    public void ConfigureChaos(VdeChaosSettings settings, bool persistDecryption = false)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (_viewer is not null) throw new InvalidOperationException("Model chaos must be configured before Ready starts.");
        settings.Validate();
        if (persistDecryption && (!HasConfiguredSignal || Signal.IsPropCard))
            throw new ArgumentException("Persistent decryption requires a configured parent Model Signal.", nameof(persistDecryption));
        _chaosSettings = settings; _persistDecryption = persistDecryption;
    }
    public void Configure(ModelSceneDefinition definition) =>
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
    /// <summary>
    /// Registers the signal as a Model and derives the scene definition from it, which satisfies
    /// the definition check in _Ready.
    /// </summary>
    public void Configure(StorySignalDefinition signal, bool isFavorite)
    {
        ConfigureSignal(signal, isFavorite, StorySignalKind.Model);
        Configure(ModelSceneDefinition.FromStorySignal(signal));
    }

    public override void _Ready()
    {
        _viewer = GetNode<StoryModelViewer>("ModelFrame/Viewer");
        _snapshotButton = GetNode<ModelSnapshotButton>("SnapshotButton");
        _surfaceShell = GetNode<ReceiverSurfaceShell>("SurfaceShell");
        _ringMenu = GetNode<ModelRingMenu>("RingMenu");
        _snapshotPreview = GetNode<Control>("SnapshotPreview");
        _snapshotCard = _snapshotPreview.GetNode<SignalPreviewCardButton>("Card");
        _snapshotError = _snapshotPreview.GetNode<Control>("Error");
        _snapshotCheck = _snapshotPreview.GetNode<CanvasItem>("Collected");
        _snapshotRenderer = new StoryThumbnailRenderer(); AddChild(_snapshotRenderer);
        _viewer.InteractionStateChanged += HandleViewerStateChanged;
        _ringMenu.StateChanged += HandleMenuStateChanged;
        _ringMenu.DemoActionRequested += HandleMenuDemoAction;
        _ringMenu.FavoriteRequested += HandleFavoriteRequested;
        _snapshotButton.SnapshotRequested += HandleSnapshotRequested;
        _surfaceShell.BackRequested += HandleBackRequested;
        // Neither Configure overload was called, so the screen has no scene to show.
        if (_definition is null)
            throw new InvalidOperationException(
                "ModelDetailScreen must be configured before it enters the SceneTree.");
        // In chaos mode the controller's Bind takes over loading the scene instead of LoadScene.
        if (_chaosSettings is not null)
        {
            _chaos = new VdeChaosController { Name = nameof(VdeChaosController) };
            AddChild(_chaos);
            // Anchored to the top-right corner of ModelFrame: offsets -544 to -24 and 24 to 134
            // give a 520 by 110 box 24 px in from the right and top edges.
            _tuningFeedback = new VdeTuningFeedback { Name = nameof(VdeTuningFeedback),
                AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0, AnchorBottom = 0,
                OffsetLeft = -544, OffsetRight = -24, OffsetTop = 24, OffsetBottom = 134,
                MouseFilter = MouseFilterEnum.Ignore, FocusMode = FocusModeEnum.None };
            GetNode<Control>("ModelFrame").AddChild(_tuningFeedback);
            _tuningAudio = new VdeTuningAudio { Name = nameof(VdeTuningAudio) };
            AddChild(_tuningAudio);
            _chaos.SessionStarted += HandleChaosSessionStarted;
            _chaos.StageChanged += HandleChaosStageChanged; _chaos.ViewingStarted += HandleChaosViewingStarted;
            _chaos.PuzzleSolved += HandleChaosPuzzleSolved;
            _chaos.Bind(_viewer, _definition, _chaosSettings);
        }
        else _viewer.LoadScene(_definition);
        if (HasConfiguredSignal) RequireConfiguredSignal();
        ApplyFavoriteState(FavoriteState);
        UpdateViewingActivity();
        // _active is normally still false here. The call to HandleMenuStateChanged builds the
        // first focus chain and snapshot state.
        _ringMenu.SetActive(_active); HandleMenuStateChanged();
    }

    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "Owned Godot nodes are disposed by SceneTree.")]
    public override void _ExitTree()
    {
        // Cleared first so IsDecryptionSaveTarget and CanSnapshot reject any result that arrives
        // during or after teardown.
        _active = false;
        _snapshotMotion.Cancel();
        _tuningAudio?.Unbind();
        if (_chaos is not null)
        {
            _chaos.SessionStarted -= HandleChaosSessionStarted;
            _chaos.StageChanged -= HandleChaosStageChanged; _chaos.ViewingStarted -= HandleChaosViewingStarted;
            _chaos.PuzzleSolved -= HandleChaosPuzzleSolved;
            _chaos.Unbind();
        }
        _tuningFeedback?.SetActive(false);
        // Resetting these makes a late save result fail IsDecryptionSaveTarget.
        _decryptionPending = _decryptionSaveInFlight = false;
        if (_decryptionRetry is not null) _decryptionRetry.Pressed -= RequestDecryptionSave;
        if (_viewer is not null) _viewer.InteractionStateChanged -= HandleViewerStateChanged;
        if (_ringMenu is not null)
        {
            _ringMenu.StateChanged -= HandleMenuStateChanged;
            _ringMenu.DemoActionRequested -= HandleMenuDemoAction;
            _ringMenu.FavoriteRequested -= HandleFavoriteRequested;
        }
        if (_surfaceShell is not null) _surfaceShell.BackRequested -= HandleBackRequested;
        if (_snapshotButton is not null)
            _snapshotButton.SnapshotRequested -= HandleSnapshotRequested;
        _viewer?.UnloadScene();
    }

    public override void _UnhandledKeyInput(InputEvent inputEvent)
    {
        // Only fresh Escape presses while active count; marking the input handled stops other
        // nodes from also acting on it.
        if (_active && inputEvent is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            HandleBackRequested(); GetViewport().SetInputAsHandled();
        }
    }

    public override void Enter()
    {
        // _active is set before the refresh calls, because each of them reads it.
        _active = true; _ringMenu?.SetActive(true); UpdateViewingActivity(); UpdateSnapshotAvailability();
    }

    public override void Exit()
    {
        // Clearing the preview here pairs with CanSnapshot turning false, so a snapshot result
        // that arrives later is ignored.
        _active = false; ClearSnapshotPreview(); _ringMenu?.SetActive(false); UpdateViewingActivity(); UpdateSnapshotAvailability();
    }

    /// <summary>
    /// Back priority: the ring menu consumes it first. During tuning or an unsaved persistent
    /// decryption it exits to main. Otherwise the viewer returns to its overview if it can, and the
    /// screen exits only when it cannot.
    /// </summary>
    private void HandleBackRequested()
    {
        if (!_active) return;
        if (_ringMenu?.TryGoBack() ?? false) return;
        if ((_chaos?.IsTuning ?? false) || (_persistDecryption && !_decryptionSaved))
            RequestIntent(MainScreenIntentKind.ReturnToMain);
        else if (!(_viewer?.TryReturnToOverview() ?? false)) RequestIntent(MainScreenIntentKind.ReturnToMain);
    }

    /// <summary>
    /// Central refresh. UpdateViewingActivity and UpdateSnapshotAvailability run before the focus
    /// list is built, so the Disabled flags it reads are current.
    /// </summary>
    private void HandleMenuStateChanged()
    {
        UpdateViewingActivity();
        // Before the screen and shell are in the tree, only viewing activity is updated.
        if (!IsInsideTree() || _surfaceShell?.IsInsideTree() != true) return;
        string key = $"{_ringMenu!.State}-{_ringMenu.SelectedChannel}";
        if (_loggedMenuState != key) RecordInteraction("model_menu", _ringMenu.State.ToString(), _ringMenu.SelectedChannel?.ToString());
        _loggedMenuState = key;
        UpdateSnapshotAvailability();
        // Cyclic focus chain: retry, snapshot, ring buttons, then enabled shell buttons. With 3
        // controls, index 0 gets next 1 and previous (0+3-1)%3 = 2. An empty list skips the loop.
        var focusOrder = new System.Collections.Generic.List<Control>();
        if (_decryptionSaveError?.Visible == true && _decryptionRetry is { Disabled: false }) focusOrder.Add(_decryptionRetry);
        if (!_snapshotButton!.Disabled) focusOrder.Add(_snapshotButton);
        focusOrder.AddRange(_ringMenu.FocusButtons);
        foreach (string name in new[] { "BackButton", "RingButton", "DockButton" })
            if (!_surfaceShell.GetNode<ShellActionButton>(name).Disabled) focusOrder.Add(_surfaceShell.GetNode<ShellActionButton>(name));
        for (int i = 0; i < focusOrder.Count; i++)
        {
            focusOrder[i].FocusNext = focusOrder[i].GetPathTo(focusOrder[(i + 1) % focusOrder.Count]);
            focusOrder[i].FocusPrevious = focusOrder[i].GetPathTo(focusOrder[(i + focusOrder.Count - 1) % focusOrder.Count]);
        }
        // Focus is only moved while active with the menu closed, and a visible, enabled retry
        // button wins over the ring button.
        if (_active && _ringMenu.State == ModelRingState.Closed)
        {
            if (_decryptionSaveError?.Visible == true && _decryptionRetry is { Disabled: false }) _decryptionRetry.GrabFocus();
            else _surfaceShell.GetNode<ShellActionButton>("RingButton").GrabFocus();
        }
    }

    private void HandleMenuDemoAction(ModelRingAction action)
    {
        // Exports the signal itself when it is already a prop card or no prop is focused;
        // otherwise it exports a prop card built from the focused asset. Every other action is
        // only logged and printed.
        if (action == ModelRingAction.Export && ExportSurveyEnabled && HasConfiguredSignal)
        {
            var card = ((Signal.IsPropCard || _viewer!.FocusedPropAssetKey is null)
                ? Signal
                : StoryPropCard.Create(Signal, _viewer.FocusedPropAssetKey));
            RequestExportSurvey(card);
        }
        else { RecordInteraction("model_demo_action", action.ToString()); GD.Print($"Model {action} requested (demo only; no files written)."); }
    }
    protected override void OnFavoriteStateChanged(bool isFavorite) =>
        _ringMenu?.ApplyFavoriteState(isFavorite);
    private void HandleFavoriteRequested()
    {
        if (HasConfiguredSignal)
            RequestIntent(MainScreenIntentKind.ToggleFavorite, Signal);
        else
        {
            // Without a configured signal the favorite toggle is reverted to the stored state
            // before the error is shown.
            ApplyFavoriteState(FavoriteState);
            ShowFavoriteError("PREVIEW ONLY — OPEN A RECEIVED SIGNAL TO SAVE FAVORITES");
        }
    }

    private void HandleSnapshotRequested()
    {
        if (!CanSnapshot) return;
        // A live prop card already names the set piece; otherwise the focused
        // tag selects it.
        var card = Signal.IsPropCard
            ? Signal
            : StoryPropCard.Create(Signal, _viewer!.FocusedPropAssetKey!);
        // Listeners of SnapshotRequested are notified before the capture intent is sent.
        SnapshotRequested?.Invoke(); RequestIntent(MainScreenIntentKind.CaptureProp, card);
    }

    private void HandleViewerStateChanged()
    {
        // Any viewer state change invalidates a shown preview and rebuilds menu, snapshot and
        // focus state.
        RecordInteraction("model_state", _viewer!.InteractionState.ToString(), _viewer.SelectedPropId);
        ClearSnapshotPreview();
        HandleMenuStateChanged();
    }

    private void ClearSnapshotPreview()
    {
        _snapshotMotion.Cancel();
        _snapshotPreview?.Hide();
        _snapshotCard?.Clear();
    }

    private void HandleChaosSessionStarted()
    {
        // A new session drops any pending save and old error, then rebinds feedback and audio to
        // the controller's current tuner.
        _decryptionPending = false;
        _decryptionSaveErrorMessage = null;
        _tuningFeedback!.Bind(_chaos!);
        _tuningAudio!.Bind(_chaos!.Tuner, _tuningFeedback);
        UpdateViewingActivity(); UpdateSnapshotAvailability();
    }
    private void HandleChaosStageChanged()
    {
        _tuningFeedback!.Bind(_chaos!);
        _tuningAudio!.Bind(_chaos!.Tuner, _tuningFeedback);
        UpdateViewingActivity(); UpdateSnapshotAvailability();
    }
    /// <summary>
    /// True only while this active, in-tree screen waits on a save for this exact non-prop Model
    /// signal, with the menu closed and the puzzle complete.
    /// </summary>
    public bool IsDecryptionSaveTarget(StorySignalDefinition signal) =>
        _active && IsInsideTree() && _persistDecryption && _decryptionPending && !_decryptionSaved &&
        HasConfiguredSignal && !Signal.IsPropCard && signal is not null &&
        signal.Kind == StorySignalKind.Model && !signal.IsPropCard && signal.Id == Signal.Id &&
        _ringMenu?.State == ModelRingState.Closed && (_chaos?.PuzzleComplete ?? false);

    public void ShowDecryptionSaveResult(string? error = null)
    {
        if (!HasConfiguredSignal || !IsDecryptionSaveTarget(Signal)) return;
        // Success is permanent for this instance: snapshots unlock and back no longer forces a
        // return to main.
        if (error is null) { _decryptionSaved = true; _decryptionPending = false; _decryptionSaveErrorMessage = null; }
        else
        {
            // A blank error falls back to the default message; the panel is created on the first
            // failure.
            _decryptionSaveErrorMessage = string.IsNullOrWhiteSpace(error) ? "COULD NOT SAVE. PLEASE RETRY." : error;
            EnsureDecryptionSaveError(); _decryptionSaveError!.GetNode<Label>("Message").Text = _decryptionSaveErrorMessage;
        }
        HandleMenuStateChanged();
    }
    private void HandleChaosPuzzleSolved()
    {
        // Completion audio plays whether or not a save is needed.
        _tuningAudio?.Complete();
        if (!_persistDecryption || _decryptionSaved || !_active ||
            !HasConfiguredSignal || _chaos?.PuzzleComplete != true) return;
        // Pending must be set before RequestDecryptionSave, because IsDecryptionSaveTarget
        // requires it.
        _decryptionPending = true; ClearSnapshotPreview();
        HandleMenuStateChanged(); RequestDecryptionSave();
    }

    private void RequestDecryptionSave()
    {
        // The in-flight flag stops the retry button or a second solve from sending a duplicate
        // request.
        if (!HasConfiguredSignal || !IsDecryptionSaveTarget(Signal) || _decryptionSaveInFlight) return;
        _decryptionSaveInFlight = true; UpdateDecryptionSaveUi();
        try { RequestIntent(MainScreenIntentKind.DecryptModel, Signal); }
        catch (Exception) { ShowDecryptionSaveResult("COULD NOT SAVE. PLEASE RETRY."); }
        finally { _decryptionSaveInFlight = false; if (GodotObject.IsInstanceValid(this) && IsInsideTree()) HandleMenuStateChanged(); }
    }

    private void EnsureDecryptionSaveError()
    {
        if (_decryptionSaveError is not null) return;
        // Bottom-centered panel, 800 wide and 78 tall, sitting 292 px above the frame's bottom;
        // Stop keeps clicks on it from reaching the viewer underneath.
        var panel = new Panel { Name = "DecryptionSaveError", Visible = false, AnchorLeft = .5f,
            AnchorRight = .5f, AnchorTop = 1, AnchorBottom = 1, OffsetLeft = -400, OffsetRight = 400,
            OffsetTop = -370, OffsetBottom = -292, MouseFilter = MouseFilterEnum.Stop };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new(.020f, .040f, .050f, .96f),
            BorderColor = new(.70f, .50f, .25f, 1), BorderWidthLeft = 1, BorderWidthRight = 1,
            BorderWidthTop = 1, BorderWidthBottom = 1 });
        // The label stops 160 px short of the right edge, leaving room for the 124 px retry button
        // placed 18 px in.
        var message = new Label { Name = "Message", AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 18,
            OffsetRight = -160, OffsetTop = 10, OffsetBottom = -10, MouseFilter = MouseFilterEnum.Ignore,
            VerticalAlignment = VerticalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        message.AddThemeFontSizeOverride("font_size", 20);
        message.AddThemeColorOverride("font_color", new(1f, .80f, .40f, 1));
        panel.AddChild(message);
        _decryptionRetry = new Button { Name = "Retry", Text = "RETRY", AnchorLeft = 1, AnchorRight = 1,
            AnchorBottom = 1, OffsetLeft = -142, OffsetRight = -18, OffsetTop = 14, OffsetBottom = -14,
            FocusMode = FocusModeEnum.All };
        _decryptionRetry.AddThemeFontSizeOverride("font_size", 20);
        _decryptionRetry.Pressed += RequestDecryptionSave;
        panel.AddChild(_decryptionRetry);
        GetNode<Control>("ModelFrame").AddChild(panel);
        _decryptionSaveError = panel;
    }

    private void UpdateDecryptionSaveUi()
    {
        if (_decryptionSaveError is null) return;
        // Shown only when active, the menu is closed, a save is pending and unsaved, and an error
        // message exists.
        _decryptionSaveError.Visible = _active && _ringMenu?.State == ModelRingState.Closed &&
            _decryptionPending && !_decryptionSaved && _decryptionSaveErrorMessage is not null;
        _decryptionRetry!.Disabled = !_decryptionSaveError.Visible || _decryptionSaveInFlight;
        // Focus is released so keyboard focus never rests on a disabled button.
        if (_decryptionRetry.Disabled && _decryptionRetry.HasFocus()) _decryptionRetry.ReleaseFocus();
    }
    private void HandleChaosViewingStarted() => HandleMenuStateChanged();
    private void UpdateViewingActivity()
    {
        if (_chaos is not null)
        {
            // Chaos nodes run only while the screen is active and the ring menu is closed.
            bool viewing = _active && _ringMenu?.State == ModelRingState.Closed;
            _chaos.SetActive(viewing);
            // Runs after the controller's SetActive call and holds the viewer inactive while a
            // persisted decryption is unsaved, whatever the viewing state.
            if (_persistDecryption && !_decryptionSaved) _viewer!.SetActive(false);
            _tuningFeedback!.SetActive(viewing);
            _tuningAudio!.SetActive(viewing);
            UpdateDecryptionSaveUi();
        }
        else _viewer?.SetActive(_active);
    }
    /// <summary>Viewing with a focused tag enables the control; all ring and decrypt locks refuse it.</summary>
    private void UpdateSnapshotAvailability()
    {
        if (_snapshotButton is null) return;
        bool snapshotsAllowed = _active && HasConfiguredSignal &&
            (!_persistDecryption || _decryptionSaved);
        // A button without a normal texture also stays disabled.
        _snapshotButton.Disabled = !snapshotsAllowed || !(_chaos?.ViewingAvailable ?? true) ||
            _viewer?.FocusedPropAssetKey is null || _ringMenu?.State != ModelRingState.Closed ||
            _snapshotButton.TextureNormal is null;
        // Disabled buttons are dimmed to 35% alpha; focus is dropped so the focus chain skips
        // them.
        _snapshotButton.Modulate = _snapshotButton.Disabled
            ? new Color(1, 1, 1, .35f) : Colors.White;
        if (_snapshotButton.Disabled && _snapshotButton.HasFocus()) _snapshotButton.ReleaseFocus();
    }
}
