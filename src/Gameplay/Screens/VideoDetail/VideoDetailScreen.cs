/*
 * Shows one video signal: it loads the video asset, fills an information paper from the signal,
 * and switches the screen among three visual states (clean playback, ring menu and export dialog).
 * _Ready finds child nodes by name, builds the playback and export-demo controllers, and
 * subscribes the handlers that _ExitTree later unsubscribes. It then loads the stream, and on
 * failure it falls back to an "unavailable" status. ApplyVisualState is the only place VisualState
 * changes; it swaps backgrounds, visibility, panel motion and the focus chain. Escape, the back
 * button and the ring toggle each step between those states. Favorite changes arrive through
 * OnFavoriteStateChanged and are mirrored on both favorite buttons and the ready label.
 */
using System;
using Godot;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Common.Motion;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.VideoDetail;

public partial class VideoDetailScreen : SignalScreenBase
{
    /// <summary>
    /// Reference canvas; every rectangle below lies inside it, e.g. GlassBounds reaches
    /// 260+2005=2265 across and 160+1065=1225 down.
    /// </summary>
    public static readonly Vector2 DesignSize = new(2560, 1440);

    public static readonly Rect2 GlassBounds = new(260, 160, 2005, 1065);
    /// <summary>
    /// The information column spans x 460..810, ending exactly where VideoBounds begins.
    /// </summary>
    public static readonly Rect2 InformationBounds = new(460, 220, 350, 940);

    /// <summary>
    /// The video spans x 810..2040, and the ring trigger starts at 2040, so the two sit edge to
    /// edge.
    /// </summary>
    public static readonly Rect2 VideoBounds = new(810, 220, 1230, 940);
    public static readonly Rect2 RingTriggerBounds = new(2040, 716, 225, 449);
    /// <summary>
    /// These two rectangles are converted to pixel rects in _Ready to tell the background composer
    /// where the baked arc tracks sit.
    /// </summary>
    public static readonly Rect2 ProgressArcBounds = new(2112, 844, 158, 282);
    public static readonly Rect2 VolumeArcBounds = new(2086, 819, 176, 316);
    public static readonly Rect2 RingFavoriteBounds = new(2018, 716, 247, 217);
    public static readonly Rect2 RingExportBounds = new(1988, 883, 128, 282);
    public static readonly Rect2 ExportDialogBounds = new(840, 300, 920, 650);
    /// <summary>
    /// The four format buttons are 160 wide with left edges 180 apart (908, 1088, 1268, 1448) on
    /// one row at y 499.
    /// </summary>
    public static readonly Rect2 ExportMp4Bounds = new(908, 499, 160, 60);
    public static readonly Rect2 ExportMovBounds = new(1088, 499, 160, 60);
    public static readonly Rect2 ExportMkvBounds = new(1268, 499, 160, 60);
    public static readonly Rect2 ExportWebmBounds = new(1448, 499, 160, 60);
    public static readonly Rect2 ExportPathBounds = new(1538, 657, 200, 60);
    public static readonly Rect2 ExportVideoBounds = new(912, 782, 704, 74);
    /// <summary>
    /// Tint for both favorite buttons while the signal is liked; they go back to white otherwise.
    /// </summary>
    private static readonly Color FavoriteSelectedModulate = new(0.72f, 1f, 1f, 1f);
    /// <summary>
    /// Created and parented in _Ready, cancelled in both Exit and _ExitTree.
    /// </summary>
    private PanelTransitionMotion _panelMotion;
    private PaperTextRevealMotion _paperTextMotion;

    public override MainScreenId ScreenId => MainScreenId.VideoDetail;
    /// <summary>
    /// Set once in _Ready from the configured signal.
    /// </summary>
    public string DisplayedSignalId { get; private set; }
    public const string BackgroundAssetKey = "ui.screen.video.clean.background";
    public const string RingBackgroundAssetKey = "ui.screen.video.ring.background";
    public const string InformationPaperAssetKey = "ui.shared.field_note.paper.blank";
    public const string RingFavoriteAssetKey = "ui.screen.video.ring.button.favorites.default";
    public const string RingExportAssetKey = "ui.screen.video.ring.button.export.default";
    public const string ExportBackgroundAssetKey = "ui.screen.video.export.background";
    public const string ExportFavoriteAssetKey = "ui.screen.video.export.button.favorites.default";
    public const string ExportArcAssetKey = "ui.screen.video.export.button.export.default";
    private TextureRect _background;
    /// <summary>
    /// Each background is null if its load failed; _cleanBackground may later be replaced by a
    /// composed copy with the arc tracks removed.
    /// </summary>
    private Texture2D _cleanBackground;
    private Texture2D _ringBackground;
    private Texture2D _exportBackground;
    private VideoPlaybackController _playback;
    private ReceiverSurfaceShell _surfaceShell;
    private Button _backButton;
    private Button _ringTrigger;
    private VideoArcSliderControl _progressArc;
    private VideoArcSliderControl _volumeArc;
    private VideoRingButton _favoriteButton;
    private VideoRingButton _exportButton;
    private VideoRingButton _exportFavoriteButton;
    /// <summary>
    /// Holds the favorite and export ring buttons; hover and visibility are handled as a group over
    /// this array.
    /// </summary>
    private VideoRingButton[] _ringButtons;
    /// <summary>
    /// Fixed order: four format buttons, then path selection (index 4), then export (index 5);
    /// ConfigureFocusOrder relies on indices 4 and 5.
    /// </summary>
    private VideoExportButton[] _exportButtons;
    private VideoExportButton[] _formatButtons;
    private ExportDemoController<VideoExportFormat> _exportDemo;
    /// <summary>
    /// Reads 0 until the playback controller exists.
    /// </summary>
    public double DisplayedDuration => _playback?.Duration ?? 0;
    public VideoDetailVisualState VisualState { get; private set; }
    /// <summary>
    /// Reports Mp4, the same default the controller is built with, before _Ready creates it.
    /// </summary>
    public VideoExportFormat SelectedExportFormat => _exportDemo?.SelectedFormat ?? VideoExportFormat.Mp4;
    public event Action<VideoRingAction> RingActionRequested;
    public event Action<VideoExportAction> ExportActionRequested;

    public void Configure(StorySignalDefinition signal, bool isFavorite)
    {
        // Limits the accepted signal kinds to Video; _Ready reads this signal back, so
        // configuration comes before the node is readied.
        ConfigureSignal(signal, isFavorite, new[] { StorySignalKind.Video });
    }

    public override void _Ready()
    {
        // The motion nodes are created first because ApplyVisualState at the end of _Ready already
        // drives _panelMotion.
        _panelMotion = new PanelTransitionMotion();
        AddChild(_panelMotion);
        _paperTextMotion = new PaperTextRevealMotion();
        AddChild(_paperTextMotion);

        var signal = RequireConfiguredSignal();
        DisplayedSignalId = signal.Id;
        _background = this.FindRequiredDescendant<TextureRect>("Background");
        _cleanBackground = LoadUiTexture(BackgroundAssetKey);
        _ringBackground = LoadUiTexture(RingBackgroundAssetKey);
        _exportBackground = LoadUiTexture(ExportBackgroundAssetKey);
        LoadTextureOrHide("InformationPaper", InformationPaperAssetKey);
        LoadTextureOrHide("ExportArcIndicator", ExportArcAssetKey);
        PopulateSignalInformation(signal);
        var status = this.FindRequiredDescendant<Label>("Status");
        _progressArc = this.FindRequiredDescendant<VideoArcSliderControl>("ProgressArc");
        _volumeArc = this.FindRequiredDescendant<VideoArcSliderControl>("VolumeArc");
        // Composition runs only when the clean background and both arc full-state textures loaded.
        // It erases the tracks painted into the background so the live arc controls draw them
        // instead; otherwise the unmodified background is kept.
        if (_cleanBackground is not null && _progressArc.FullStateTexture is not null && _volumeArc.FullStateTexture is not null)
        {
            _cleanBackground = VideoCleanBackgroundComposer.RemoveBakedTracks(
                _cleanBackground,
                _progressArc.FullStateTexture, ToPixelBounds(ProgressArcBounds),
                _volumeArc.FullStateTexture, ToPixelBounds(VolumeArcBounds));
        }
        // Interactions seen by the playback controller are forwarded to RecordInteraction with the
        // playback position in seconds as the value.
        _playback = new VideoPlaybackController(
            this.FindRequiredDescendant<VideoStreamPlayer>("VideoPlayer"),
            this.FindRequiredDescendant<Button>("ControlsRevealSurface"),
            this.FindRequiredDescendant<Button>("PlaybackControl"),
            this.FindRequiredDescendant<Label>("PlayGlyph"),
            _progressArc,
            _volumeArc,
            this.FindRequiredDescendant<Godot.Timer>("ControlsHideTimer"))
        {
            Observe = (name, seconds) => RecordInteraction(name, value: seconds)
        };
        _surfaceShell = this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
        _backButton = this.FindRequiredDescendant<Button>("BackButton");
        _ringTrigger = this.FindRequiredDescendant<Button>("RingTrigger");
        _favoriteButton = this.FindRequiredDescendant<VideoRingButton>("LikedButton");
        _exportButton = this.FindRequiredDescendant<VideoRingButton>("ExportButton");
        _ringButtons = new[] { _favoriteButton, _exportButton };
        _exportFavoriteButton = this.FindRequiredDescendant<VideoRingButton>("ExportLikedButton");
        var exportArcIndicator = this.FindRequiredDescendant<TextureRect>("ExportArcIndicator");
        var exportDialog = this.FindRequiredDescendant<TextureRect>("ExportDialog");
        var exportPathValue = this.FindRequiredDescendant<Label>("ExportPathValue");
        var exportStatus = this.FindRequiredDescendant<Label>("ExportStatus");
        _exportButtons = new[]
        {
            this.FindRequiredDescendant<VideoExportButton>("Mp4Button"),
            this.FindRequiredDescendant<VideoExportButton>("MovButton"),
            this.FindRequiredDescendant<VideoExportButton>("MkvButton"),
            this.FindRequiredDescendant<VideoExportButton>("WebmButton"),
            this.FindRequiredDescendant<VideoExportButton>("SelectPathButton"),
            this.FindRequiredDescendant<VideoExportButton>("ExportVideoButton")
        };
        // The first four export buttons, paired by position with the format array passed to the
        // export controller below.
        _formatButtons = new[] { _exportButtons[0], _exportButtons[1], _exportButtons[2], _exportButtons[3] };
        // The format list is in the same order as _formatButtons (Mp4, Mov, Mkv, Webm), and Mp4 is
        // the starting selection.
        _exportDemo = new ExportDemoController<VideoExportFormat>(
            exportDialog,
            _exportBackground,
            ExportDialogBounds,
            _exportFavoriteButton,
            exportArcIndicator,
            exportPathValue,
            exportStatus,
            _exportButtons,
            _formatButtons,
            new[] { VideoExportFormat.Mp4, VideoExportFormat.Mov, VideoExportFormat.Mkv, VideoExportFormat.Webm },
            VideoExportFormat.Mp4);

        // Every subscription here has a matching removal in _ExitTree.
        _surfaceShell.BackRequested += HandleBackRequested;
        _ringTrigger.Pressed += OpenRing;
        foreach (var button in _ringButtons)
        {
            button.ActionRequested += HandleRingAction;
            button.MouseEntered += HandleMotionGroupHoverChanged;
            button.MouseExited += HandleMotionGroupHoverChanged;
        }
        // The export dialog's favorite button shares HandleRingAction, so liking works from the
        // export state too.
        _exportFavoriteButton.ActionRequested += HandleRingAction;
        foreach (var button in _exportButtons)
        {
            button.ActionRequested += HandleExportAction;
        }

        // Processing stays off unless the stream loads, so _Process never updates an unloaded
        // player.
        SetProcess(false);
        try
        {
            var entry = AssetRegistry.Instance.GetRequiredAsset(signal.AssetKey);
            // The asset type must equal "video" exactly (case-sensitive), while the format check
            // accepts "ogv" in any case. Either mismatch throws into the catch below.
            if (!string.Equals(entry.Type, "video", StringComparison.Ordinal)) throw new InvalidOperationException($"Asset is not a video: {entry.AssetKey} ({entry.Type})");
            if (!string.Equals(entry.Format, "ogv", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Core video runtime must be OGV: {entry.AssetKey} ({entry.Format})");
            var stream = AssetRegistry.Instance.Load<VideoStream>(signal.AssetKey);
            _playback.Load(stream);
            // Replaces the "--:--" placeholder written by PopulateSignalInformation.
            this.FindRequiredDescendant<Label>("Duration").Text = "DURATION " + FormatTime(_playback.Duration);
            status.Visible = false;
            SetProcess(true);
            GD.Print($"Video clean ready: signal={signal.Code}, asset={entry.AssetKey}, version={entry.VersionId}, length={_playback.Duration:0.###}");
        }
        catch (Exception error)
        {
            // On any failure the status label stays visible with the signal code, playback is
            // disabled, and processing remains off.
            status.Text = signal.Code + "\nVIDEO UNAVAILABLE";
            RecordInteraction("resource_failed", "video_load_failed", signal.AssetKey);
            _playback.Disable();
            GD.PushError("Unable to load Video Clean: " + error.Message);
        }
        // Initial state is applied without moving focus; only user-driven transitions grab focus.
        ApplyFavoriteState(FavoriteState);
        ApplyVisualState(VideoDetailVisualState.Clean, false);
    }

    public override void _ExitTree()
    {
        // Every field is null-checked, so teardown tolerates fields that were never assigned.
        _panelMotion?.Cancel();
        _paperTextMotion?.Cancel();
        _playback?.Dispose();
        if (_surfaceShell is not null) _surfaceShell.BackRequested -= HandleBackRequested;
        if (_ringTrigger is not null) _ringTrigger.Pressed -= OpenRing;
        if (_ringButtons is not null)
        {
            foreach (var button in _ringButtons)
            {
                button.ActionRequested -= HandleRingAction;
                button.MouseEntered -= HandleMotionGroupHoverChanged;
                button.MouseExited -= HandleMotionGroupHoverChanged;
            }
        }
        if (_exportFavoriteButton is not null) _exportFavoriteButton.ActionRequested -= HandleRingAction;
        if (_exportButtons is not null)
        {
            foreach (var button in _exportButtons)
            {
                button.ActionRequested -= HandleExportAction;
            }
        }
    }

    public override void Enter()
    {
        // Replays the paper text reveal over the eight information labels each time the screen is
        // entered.
        _paperTextMotion?.Play(new[]
        {
            this.FindRequiredDescendant<Label>("FieldLog"),
            this.FindRequiredDescendant<Label>("Title"),
            this.FindRequiredDescendant<Label>("StoryCaption"),
            this.FindRequiredDescendant<Label>("SignalCode"),
            this.FindRequiredDescendant<Label>("Duration"),
            this.FindRequiredDescendant<Label>("MediaType"),
            this.FindRequiredDescendant<Label>("StableId"),
            this.FindRequiredDescendant<Label>("ReadyState")
        });
        // Resumes per-frame updates only when a stream loaded; otherwise processing stays off.
        SetProcess(_playback?.IsLoaded ?? false);
        _playback?.Enter();
    }
    public override void Exit()
    {
        _panelMotion?.Cancel();
        _paperTextMotion?.Cancel();
        // Stops per-frame playback updates before the playback controller exits.
        SetProcess(false);
        _playback?.Exit();
    }

    public override void _UnhandledKeyInput(InputEvent inputEvent)
    {
        // Reacts only to the initial Escape press, not key repeats. It steps back one state at a
        // time: Export to Ring, Ring to Clean, and Clean leaves to the main screen.
        if (inputEvent is InputEventKey keyEvent && keyEvent.Pressed && !keyEvent.Echo && keyEvent.Keycode == Key.Escape)
        {
            if (VisualState == VideoDetailVisualState.Export) ApplyVisualState(VideoDetailVisualState.Ring, true);
            else if (VisualState == VideoDetailVisualState.Ring) ApplyVisualState(VideoDetailVisualState.Clean, true);
            else RequestReturnToMain();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        // Runs only while processing is enabled, which _Ready and Enter tie to a successful load.
        _playback?.Update();
    }

    protected override void OnFavoriteStateChanged(bool isFavorite)
    {
        // Null checks let this run even before _Ready has assigned the buttons.
        if (_favoriteButton is not null)
        {
            _favoriteButton.ButtonPressed = isFavorite;
            _favoriteButton.Modulate = isFavorite ? FavoriteSelectedModulate : Colors.White;
        }
        if (_exportFavoriteButton is not null)
        {
            _exportFavoriteButton.ButtonPressed = isFavorite;
            _exportFavoriteButton.Modulate = isFavorite ? FavoriteSelectedModulate : Colors.White;
        }
        RefreshReadyState();
    }
    /// <summary>
    /// Delegates to the playback controller, so the duration label and playback share one time
    /// format.
    /// </summary>
    internal static string FormatTime(double value) => VideoPlaybackController.FormatTime(value);
    /// <summary>
    /// Casts truncate any fractional part; ProgressArcBounds (2112, 844, 158, 282) maps to the same
    /// integers because its values are whole.
    /// </summary>
    private static Rect2I ToPixelBounds(Rect2 bounds) => new(
        (int)bounds.Position.X,
        (int)bounds.Position.Y,
        (int)bounds.Size.X,
        (int)bounds.Size.Y);
    private void PopulateSignalInformation(StorySignalDefinition signal)
    {
        this.FindRequiredDescendant<Label>("StoryCaption").Text = signal.Caption;
        this.FindRequiredDescendant<Label>("Title").Text = signal.Title;
        this.FindRequiredDescendant<Label>("SignalCode").Text = signal.Code + " / VIDEO";
        // Placeholder until the stream loads and _Ready writes the real duration.
        this.FindRequiredDescendant<Label>("Duration").Text = "DURATION --:--";
        this.FindRequiredDescendant<Label>("MediaType").Text = "VIDEO";
        this.FindRequiredDescendant<Label>("StableId").Text = signal.Id.ToUpperInvariant();
        this.FindRequiredDescendant<Label>("ReadyState").Text = "SIGNAL READY";
    }

    /// <summary>
    /// Logs the error and returns null instead of throwing. ApplyVisualState then hides the
    /// background, and the arc-track composition is skipped.
    /// </summary>
    private static Texture2D LoadUiTexture(string assetKey)
    {
        try { return AssetRegistry.Instance.Load<Texture2D>(assetKey); }
        catch (Exception error)
        {
            GD.PushError("Unable to load " + assetKey + ": " + error.Message);
            return null;
        }
    }

    private void ConfigureFocusOrder(VideoDetailVisualState state)
    {
        // Each state gets its own ordered list of controls, which is linked into a wrap-around
        // focus chain.
        Control[] focusables = state switch
        {
            VideoDetailVisualState.Ring => new Control[] { _favoriteButton, _exportButton, _playback.PlaybackButton, _playback.ProgressSlider, _playback.VolumeSlider, _backButton },
            VideoDetailVisualState.Export => new Control[] { _formatButtons[0], _formatButtons[1], _formatButtons[2], _formatButtons[3], _exportButtons[4], _exportButtons[5], _exportFavoriteButton, _backButton },
            _ => new Control[] { _playback.PlaybackButton, _playback.ProgressSlider, _playback.VolumeSlider, _ringTrigger, _backButton }
        };
        for (var index = 0; index < focusables.Length; index++)
        {
            var focusable = focusables[index];
            // Wraps at both ends. With the five Clean controls, index 0's previous is (0-1+5)%5=4,
            // the back button, and index 4's next is (4+1)%5=0.
            var previous = focusables[(index - 1 + focusables.Length) % focusables.Length];
            var next = focusables[(index + 1) % focusables.Length];
            focusable.FocusPrevious = focusable.GetPathTo(previous);
            focusable.FocusNext = focusable.GetPathTo(next);
        }
        // Passes the chain's last and first controls to the surface shell.
        _surfaceShell.ExtendFocusChain(focusables[^1], focusables[0]);
    }

    private void OpenRing() => ApplyVisualState(VideoDetailVisualState.Ring, true);
    public override bool SupportsRingMenu => true;
    public override void ToggleRingMenu()
    {
        // Ignored while the export dialog is open; otherwise it flips between Clean and Ring.
        if (VisualState == VideoDetailVisualState.Export) return;
        ApplyVisualState(VisualState == VideoDetailVisualState.Ring
            ? VideoDetailVisualState.Clean
            : VideoDetailVisualState.Ring, true);
    }

    private void HandleRingAction(VideoRingAction action)
    {
        switch (action)
        {
            case VideoRingAction.ToggleFavorite:
                // Favorite is requested as an intent rather than flipped here; the buttons change
                // only in OnFavoriteStateChanged.
                RequestIntent(MainScreenIntentKind.ToggleFavorite, Signal);
                break;
            case VideoRingAction.OpenExport:
                // The export state opens only when RequestExportSurvey returns false.
                if (!RequestExportSurvey(null)) ApplyVisualState(VideoDetailVisualState.Export, true);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
        // Raised after the action is handled; an unknown action throws before reaching this.
        RingActionRequested?.Invoke(action);
    }

    private void HandleExportAction(VideoExportAction action)
    {
        // Recorded before the switch, so even an unknown action is logged before it throws.
        RecordInteraction("export_demo_action", action.ToString());
        switch (action)
        {
            case VideoExportAction.SelectMp4:
                _exportDemo.SelectFormat(VideoExportFormat.Mp4);
                break;
            case VideoExportAction.SelectMov:
                _exportDemo.SelectFormat(VideoExportFormat.Mov);
                break;
            case VideoExportAction.SelectMkv:
                _exportDemo.SelectFormat(VideoExportFormat.Mkv);
                break;
            case VideoExportAction.SelectWebm:
                _exportDemo.SelectFormat(VideoExportFormat.Webm);
                break;
            case VideoExportAction.SelectPathDemo:
                // Path selection and export only update the dialog through the controller; nothing
                // here writes a file.
                _exportDemo.ShowPathSelectionDemo();
                GD.Print("Video export path selection is a UI-only demo.");
                break;
            case VideoExportAction.ExportVideoDemo:
                _exportDemo.ShowExportPreview();
                GD.Print("Video export file output remains intentionally deferred.");
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
        ExportActionRequested?.Invoke(action);
    }

    private void HandleMotionGroupHoverChanged()
    {
        // If any ring button is hovered, the focus visual is suppressed on every other one. For
        // example, hovering favorite suppresses it on export only; with none hovered, nothing is
        // suppressed.
        var anyHovered = false;
        foreach (var button in _ringButtons) anyHovered |= button.IsHovered();
        foreach (var button in _ringButtons) button.SetFocusVisualSuppressed(anyHovered && !button.IsHovered());
    }

    private void ApplyVisualState(VideoDetailVisualState state, bool moveFocus)
    {
        // A menu_state interaction is logged only on an actual change, though the rest of the
        // method always reapplies.
        if (VisualState != state) RecordInteraction("menu_state", state.ToString());
        VisualState = state;
        var showRing = state == VideoDetailVisualState.Ring;
        // The shell's ring stays enabled in Clean and Ring and is disabled only in Export,
        // matching ToggleRingMenu's early return.
        _surfaceShell.SetRingEnabled(state != VideoDetailVisualState.Export);
        var showExport = state == VideoDetailVisualState.Export;
        Texture2D background = state switch
        {
            VideoDetailVisualState.Clean => _cleanBackground,
            VideoDetailVisualState.Ring => _ringBackground,
            VideoDetailVisualState.Export => _exportBackground,
            _ => null
        };
        _background.Texture = background;
        _background.Visible = background is not null;
        // The ring trigger is shown, enabled and focusable only in Clean, and the arcs show only
        // in Clean.
        _ringTrigger.Visible = state == VideoDetailVisualState.Clean;
        _ringTrigger.Disabled = state != VideoDetailVisualState.Clean;
        _ringTrigger.FocusMode = state == VideoDetailVisualState.Clean ? Control.FocusModeEnum.All : Control.FocusModeEnum.None;
        _progressArc.Visible = state == VideoDetailVisualState.Clean;
        _volumeArc.Visible = state == VideoDetailVisualState.Clean;
        foreach (var button in _ringButtons) button.Visible = showRing;
        _exportDemo.SetVisible(showExport);
        // The motion receives the state as an int together with the ring buttons and the export
        // dialog node.
        _panelMotion.TransitionTo((int)state, _background, _ringButtons, showRing, this.FindRequiredDescendant<TextureRect>("ExportDialog"), showExport);
        _playback.SetExportVisible(showExport);
        // Refreshes the ready label on each return to Clean so it reflects the current favorite
        // state.
        if (state == VideoDetailVisualState.Clean) RefreshReadyState();
        // The focus chain is rebuilt on every call because each state exposes a different set of
        // controls.
        ConfigureFocusOrder(state);
        if (moveFocus)
        {
            // Focus lands on the first control of that state's chain: favorite in Ring, the Mp4
            // button in Export, and playback in Clean.
            Control target = state switch
            {
                VideoDetailVisualState.Ring => _favoriteButton,
                VideoDetailVisualState.Export => _formatButtons[0],
                _ => _playback.PlaybackButton
            };
            target.GrabFocus();
        }
    }
    private void RefreshReadyState()
    {
        // Searches recursively and does nothing if the label is missing.
        if (FindChild("ReadyState", true, false) is Label ready)
            ready.Text = FavoriteState ? "SIGNAL READY / LIKED" : "SIGNAL READY";
    }
    private void HandleBackRequested()
    {
        // Unlike Escape, the back request from Ring goes straight to the main screen, and only
        // Export steps back to Ring.
        if (VisualState == VideoDetailVisualState.Export) ApplyVisualState(VideoDetailVisualState.Ring, true);
        else RequestReturnToMain();
    }
    private void RequestReturnToMain() => RequestIntent(MainScreenIntentKind.ReturnToMain);
}
