/*
 * Draws a receiver's status lights, LCD, buttons, ticket printer and projector as static images
 * and sprite-sheet animations on top of the receiver background. _Ready loads every asset into
 * child TextureRects, and _Process then advances four separate timelines each tick: the looping
 * ambient animation for the current mode, a one-time startup sequence, an interruptible button or
 * ticket action, and the projector's deploy, active and retract cycle. SetMode changes which
 * ambient views show and starts projector transitions. PlayAsync starts an action and returns a
 * Task that finishes when the action ends or is replaced, or is cancelled. If any asset fails to
 * load, _assetsReady stays false and all per-tick updates are skipped.
 */
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Receiver;

/// <summary>
/// Renders the imported static hardware views over the intact receiver background.
/// </summary>
public partial class ReceiverHardwareStatusLayer : Control
{
    /// <summary>
    /// Every timeline turns elapsed seconds into a frame index by flooring elapsed / 0.05, which is
    /// 20 frames per second; for example, 1.23 s gives frame 24.
    /// </summary>
    private const double FrameSeconds = 0.05;
    /// <summary>
    /// Width of the sprite-sheet grid in frames. Only the projector tracks override it, with 4.
    /// </summary>
    private const int DefaultAtlasColumns = 8;

    /// <summary>
    /// UpdateAmbientVisibility and UpdateAction look views up by these exact keys, so a key renamed
    /// in CreateStaticViews but not at the lookups throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextureRect> _staticViews = [];
    /// <summary>
    /// Empty until the assets load, so hiding or showing these arrays before then does nothing.
    /// </summary>
    private Track[] _waitTracks = Array.Empty<Track>();
    private Track[] _messageTracks = Array.Empty<Track>();
    private Track[] _faultTracks = Array.Empty<Track>();
    private Track[] _ticketFeedTracks = Array.Empty<Track>();
    private Track[] _startupTracks = Array.Empty<Track>();
    /// <summary>
    /// Stay unassigned until CreateAmbientTracks runs; every path that touches them is reached only
    /// after _assetsReady is true.
    /// </summary>
    private Track _standbyLcd;
    private Track _imageLcd;
    private Track _videoLcd;
    private Track _modelLcd;
    private Track _linkPress;
    private Track _ticketPress;
    private Track[] _projectorDeployTracks = Array.Empty<Track>();
    private Track[] _projectorActiveTracks = Array.Empty<Track>();
    private Track[] _projectorRetractTracks = Array.Empty<Track>();

    private ReceiverHardwareMode _mode;
    private double _modeElapsed;
    private double _startupElapsed;
    /// <summary>
    /// Startup plays from launch until its last frame, or until any mode other than Default is set;
    /// it never restarts.
    /// </summary>
    private bool _startupRunning = true;

    private ActionPhase _actionPhase;
    private double _actionElapsed;
    /// <summary>
    /// Awaiter handed out by PlayAsync; null whenever no action is pending.
    /// </summary>
    private TaskCompletionSource? _actionCompletion;

    private ProjectorPhase _projectorPhase;
    private double _projectorElapsed;
    /// <summary>
    /// Frame offset that lets a reversed projector transition continue from the matching position
    /// instead of from frame 0.
    /// </summary>
    private int _projectorStartFrame;
    private bool _assetsReady;

    /// <summary>Current hardware mode.</summary>
    public ReceiverHardwareMode Mode => _mode;

        /// <summary>
        /// Link and Fault are single phases. Ticket moves through TicketButton, TicketFeed and
        /// TicketHold in order, each phase timed from zero.
        /// </summary>
        private enum ActionPhase
    {
        None,
        Link,
        TicketButton,
        TicketFeed,
        TicketHold,
        Fault
    }

    private enum ProjectorPhase
    {
        Idle,
        Deploying,
        Active,
        Retracting
    }

    /// <summary>
    /// Each track owns its AtlasTexture, so moving its Region to another frame changes only its own
    /// view.
    /// </summary>
    private sealed class Track
    {
        public required TextureRect View { get; init; }
        public required AtlasTexture Texture { get; init; }
        public required Vector2I FrameSize { get; init; }
        public int Columns { get; init; } = DefaultAtlasColumns;
    }
        /// <inheritdoc />
        public override void _Ready()
    {
        // The first asset that fails stops every later creation step. Views built before it stay
        // as children, but the tracks are hidden.
        try
        {
            CreateStaticViews();
            CreateAmbientTracks();
            CreateActionTracks();
            CreateStartupTracks();
            CreateProjectorTracks();
            _assetsReady = true;
        }
        catch (Exception exception)
        {
            GD.PushError($"Unable to load receiver hardware assets: {exception.Message}");
        }

        // Runs even after a load failure; the visibility and frame updates it calls return early
        // in that case.
        SetMode(ReceiverHardwareMode.Default);
    }

        /// <inheritdoc />
        public override void _Process(double delta)
    {
        if (!_assetsReady)
        {
            return;
        }

        // Order matters. The startup step can rerun UpdateAmbientVisibility, and the fault action
        // then hides the static fault light again in the same tick.
        _modeElapsed += delta;
        UpdateAmbient();
        UpdateStartup(delta);
        UpdateAction(delta);
        UpdateProjector(delta);
    }

        /// <inheritdoc />
        public override void _ExitTree()
    {
        // Cancels instead of completing, so anything awaiting PlayAsync is released when the node
        // leaves the tree.
        CancelAction();
    }

    /// <summary>
    /// Switches among the wait, incoming-message, projection, and fault cast.
    /// </summary>
        public void SetMode(ReceiverHardwareMode mode)
    {
        // Progress depends only on the projector phase and elapsed time, and is read before the
        // mode changes so the new transition can resume from it.
        var previous = _mode;
        var previousProjectorProgress = GetProjectorProgress();
        _mode = mode;
        _modeElapsed = 0;
        if (mode != ReceiverHardwareMode.Default)
        {
            // The startup sequence ends for good once any non-Default mode is set.
            _startupRunning = false;
            HideTracks(_startupTracks);
        }
        if (mode == ReceiverHardwareMode.Model && previous != ReceiverHardwareMode.Model)
        {
            _projectorPhase = ProjectorPhase.Deploying;
            // For example, a retract stopped at progress 0.4 (retract frame 33 of 55) starts the
            // deploy at frame round(0.4 × 55) = 22.
            _projectorStartFrame = (int)Math.Round(previousProjectorProgress * 55);
            _projectorElapsed = 0;
        }
        else if (mode != ReceiverHardwareMode.Model && previous == ReceiverHardwareMode.Model)
        {
            // With progress 0, the projector never left its resting position, so it goes straight
            // to Idle. Otherwise, a deploy at progress 0.8 starts the retract at round(0.2 × 55) =
            // 11, and an active projector starts it at frame 0.
            _projectorPhase = previousProjectorProgress > 0
                ? ProjectorPhase.Retracting
                : ProjectorPhase.Idle;
            _projectorStartFrame = (int)Math.Round((1 - previousProjectorProgress) * 55);
            _projectorElapsed = 0;
        }
        // The frame is set right after the visibility change, so the newly shown views display
        // frame 0 before the next _Process.
        UpdateAmbientVisibility();
        UpdateAmbient();
    }

    /// <summary>Plays a connection or ticket-delivery action interruptibly.</summary>
    public Task PlayAsync(ReceiverHardwareControl control)
    {
        // A pending action is completed successfully, not cancelled, when a new one replaces it.
        ResetAction();
        // Continuations run asynchronously, so awaiters do not execute inside FinishAction while
        // the action state is only half reset.
        _actionCompletion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _actionElapsed = 0;
        // Ticket begins with the button press; UpdateAction chains the later ticket phases.
        _actionPhase = control switch
        {
            ReceiverHardwareControl.Link => ActionPhase.Link,
            ReceiverHardwareControl.Ticket => ActionPhase.TicketButton,
            ReceiverHardwareControl.Fault => ActionPhase.Fault,
            _ => throw new ArgumentOutOfRangeException(nameof(control))
        };
        return _actionCompletion.Task;
    }

    /// <summary>Stops any in-progress hardware action without changing the current mode.</summary>
    public void ResetAction() => FinishAction(cancelled: false);

    /// <summary>Stops any in-progress hardware action and cancels its awaiter.</summary>
    public void CancelAction() => FinishAction(cancelled: true);

    /// <summary>
    /// The awaiter is detached and the phase reset before it is signalled, so a continuation that
    /// calls PlayAsync again starts from a clean state.
    /// </summary>
    private void FinishAction(bool cancelled)
    {
        var completion = _actionCompletion;
        _actionCompletion = null;
        if (_assetsReady)
        {
            HideTracks([_linkPress, _ticketPress]);
            HideTracks(_ticketFeedTracks);
            // Fault tracks are hidden only when a fault was playing. Rerunning ambient visibility
            // then shows the static fault-off image again, which the fault phase had hidden.
            if (_actionPhase == ActionPhase.Fault)
            {
                HideTracks(_faultTracks);
                UpdateAmbientVisibility();
            }
        }
        _actionPhase = ActionPhase.None;
        _actionElapsed = 0;
        if (cancelled)
        {
            completion?.TrySetCanceled();
        }
        else
        {
            completion?.TrySetResult();
        }
    }

    private void CreateStaticViews()
    {
        // Arguments are x, y, width and height in this control's pixels. The on and off wait
        // images share one rectangle, and the off image is shown only in Incoming.
        _staticViews["wait"] = CreateStatic("WaitOn", "ui.receiver.status.wait.on",
            1248, 21, 58, 58);
        _staticViews["wait_glow"] = CreateStatic("WaitOnGlow",
            "ui.receiver.status.wait.on.glow", 1234, 7, 86, 86);
        _staticViews["wait_off"] = CreateStatic("WaitOff", "ui.receiver.status.wait.off",
            1248, 21, 58, 58);
        _staticViews["message"] = CreateStatic("MessageOff",
            "ui.receiver.status.message.off", 1345, 21, 58, 58);
        _staticViews["fault"] = CreateStatic("FaultOff", "ui.receiver.status.fault.off",
            1441, 21, 58, 58);
        _staticViews["link"] = CreateStatic("LinkOn", "ui.receiver.control.link.on",
            1367, 810, 50, 43);
        _staticViews["ticket"] = CreateStatic("TicketOff", "ui.receiver.control.ticket.off",
            1454, 810, 49, 43);
        _staticViews["lcd"] = CreateStatic("LcdOff", "ui.receiver.lcd.off",
            1224, 148, 289, 113);
    }

    private void CreateAmbientTracks()
    {
        // Each light is a core and glow pair that always receives the same frame index. The glow
        // rectangle extends 14 px past the core on each side.
        _waitTracks =
        [
            CreateTrack("WaitCore", "ui.receiver.status.wait.core", 1248, 21, 58, 58,
                DefaultAtlasColumns),
            CreateTrack("WaitGlow", "ui.receiver.status.wait.glow", 1234, 7, 86, 86,
                DefaultAtlasColumns)
        ];
        _messageTracks =
        [
            CreateTrack("MessageCore", "ui.receiver.status.message.core",
                1345, 21, 58, 58,
                DefaultAtlasColumns),
            CreateTrack("MessageGlow", "ui.receiver.status.message.glow",
                1331, 7, 86, 86,
                DefaultAtlasColumns)
        ];
        _faultTracks =
        [
            CreateTrack("FaultCore", "ui.receiver.status.fault.core", 1441, 21, 58, 58,
                DefaultAtlasColumns),
            CreateTrack("FaultGlow", "ui.receiver.status.fault.glow", 1427, 7, 86, 86,
                DefaultAtlasColumns)
        ];
        // The four LCD tracks share one rectangle with the static LCD-off image, and at most one
        // of them is shown at a time.
        _standbyLcd = CreateTrack("StandbyLcd", "ui.receiver.lcd.standby",
            1224, 148, 289, 113, DefaultAtlasColumns);
        _imageLcd = CreateTrack("ImageLcd", "ui.receiver.lcd.image", 1224, 148, 289, 113,
            DefaultAtlasColumns);
        _videoLcd = CreateTrack("VideoLcd", "ui.receiver.lcd.video", 1224, 148, 289, 113,
            DefaultAtlasColumns);
        _modelLcd = CreateTrack("ModelLcd", "ui.receiver.lcd.model", 1224, 148, 289, 113,
            DefaultAtlasColumns);
    }

    private void CreateActionTracks()
    {
        _linkPress = CreateTrack("LinkPress", "ui.receiver.control.link.press",
            1367, 810, 50, 43, DefaultAtlasColumns);
        _ticketPress = CreateTrack("TicketPress", "ui.receiver.control.ticket.press",
            1454, 810, 49, 43, DefaultAtlasColumns);
        // Shadow and paper advance together through the feed and hold phases.
        _ticketFeedTracks =
        [
            CreateTrack("TicketShadow", "ui.receiver.ticket.shadow",
                1238, 682, 260, 111, DefaultAtlasColumns),
            CreateTrack("TicketPaper", "ui.receiver.ticket.paper",
                1249, 682, 237, 100, DefaultAtlasColumns)
        ];
    }

    private void CreateStartupTracks()
    {
        // All ten startup tracks receive the same frame index, so the lights, LCD and buttons
        // animate in step.
        _startupTracks =
        [
            CreateTrack("StartupWaitCore", "ui.receiver.startup.wait.core",
                1248, 21, 58, 58, DefaultAtlasColumns),
            CreateTrack("StartupWaitGlow", "ui.receiver.startup.wait.glow",
                1234, 7, 86, 86, DefaultAtlasColumns),
            CreateTrack("StartupMessageCore", "ui.receiver.startup.message.core",
                1345, 21, 58, 58, DefaultAtlasColumns),
            CreateTrack("StartupMessageGlow", "ui.receiver.startup.message.glow",
                1331, 7, 86, 86, DefaultAtlasColumns),
            CreateTrack("StartupFaultCore", "ui.receiver.startup.fault.core",
                1441, 21, 58, 58, DefaultAtlasColumns),
            CreateTrack("StartupFaultGlow", "ui.receiver.startup.fault.glow",
                1427, 7, 86, 86, DefaultAtlasColumns),
            CreateTrack("StartupNotification", "ui.receiver.startup.notification",
                1224, 148, 289, 113, DefaultAtlasColumns),
            CreateTrack("StartupPower", "ui.receiver.startup.power",
                1220, 809, 102, 45, DefaultAtlasColumns),
            CreateTrack("StartupLink", "ui.receiver.startup.link",
                1367, 810, 50, 43, DefaultAtlasColumns),
            CreateTrack("StartupTicket", "ui.receiver.startup.ticket",
                1454, 810, 49, 43, DefaultAtlasColumns)
        ];
    }

    private void CreateProjectorTracks()
    {
        // Projector sheets use 4 columns. Deploy and retract run over frames 0 to 55.
        _projectorDeployTracks =
        [
            CreateTrack("ProjectorDeployShadow", "ui.receiver.projector.deploy.shadow",
                123, 803, 958, 59, 4),
            CreateTrack("ProjectorDeployAssembly", "ui.receiver.projector.deploy.assembly",
                135, 812, 934, 50, 4)
        ];
        _projectorActiveTracks =
        [
            CreateTrack("ProjectorActiveShadow", "ui.receiver.projector.active.shadow",
                123, 803, 958, 45, 4),
            CreateTrack("ProjectorActiveAssembly", "ui.receiver.projector.active.assembly",
                136, 812, 932, 47, 4),
            CreateTrack("ProjectorActiveLight", "ui.receiver.projector.active.light",
                146, 718, 912, 111, 4)
        ];
        _projectorRetractTracks =
        [
            CreateTrack("ProjectorRetractShadow", "ui.receiver.projector.retract.shadow",
                123, 803, 958, 59, 4),
            CreateTrack("ProjectorRetractAssembly", "ui.receiver.projector.retract.assembly",
                135, 812, 934, 50, 4)
        ];
    }

    /// <summary>
    /// Starts by hiding every ambient track and showing every static image, then applies the
    /// current mode's changes. Fault tracks are left alone during a fault action so that a mode
    /// change does not cut that animation off.
    /// </summary>
    private void UpdateAmbientVisibility()
    {
        if (!_assetsReady)
        {
            return;
        }
        HideTracks(_waitTracks);
        HideTracks(_messageTracks);
        if (_actionPhase != ActionPhase.Fault)
        {
            HideTracks(_faultTracks);
        }
        HideTracks([_standbyLcd, _imageLcd, _videoLcd, _modelLcd]);

        foreach (var view in _staticViews.Values)
        {
            view.Visible = true;
        }
        // The wait-off image is hidden by default and shown again only for Incoming.
        _staticViews["wait_off"].Visible = false;

        // Default, and any mode without a case here, keeps just the static baseline.
        switch (_mode)
        {
            case ReceiverHardwareMode.Standby:
                _staticViews["wait"].Visible = false;
                _staticViews["wait_glow"].Visible = false;
                _staticViews["lcd"].Visible = false;
                ShowTracks(_waitTracks);
                _standbyLcd.View.Visible = true;
                break;

            case ReceiverHardwareMode.Incoming:
                _staticViews["wait"].Visible = false;
                _staticViews["wait_glow"].Visible = false;
                // While a message is incoming, the wait light shows its off image and the message
                // light animates in place of its static image.
                _staticViews["wait_off"].Visible = true;
                _staticViews["message"].Visible = false;
                _staticViews["lcd"].Visible = false;
                ShowTracks(_messageTracks);
                _standbyLcd.View.Visible = true;
                break;

            case ReceiverHardwareMode.Image:
                ShowDetailLcd(_imageLcd);
                break;

            case ReceiverHardwareMode.Video:
                ShowDetailLcd(_videoLcd);
                break;

            case ReceiverHardwareMode.Model:
                ShowDetailLcd(_modelLcd);
                break;
        }
    }

    private void ShowDetailLcd(Track track)
    {
        _staticViews["lcd"].Visible = false;
        track.View.Visible = true;
    }

    private void UpdateAmbient()
    {
        if (!_assetsReady)
        {
            return;
        }
        // For example, 3.27 s gives frame 65, which shows as 65 % 64 = 1 in the 64-frame Standby
        // loop.
        var frame = (int)Math.Floor(_modeElapsed / FrameSeconds);
        if (_mode == ReceiverHardwareMode.Standby)
        {
            SetFrame(_waitTracks, frame % 64);
            SetFrame(_standbyLcd, frame % 64);
            return;
        }
        if (_mode == ReceiverHardwareMode.Incoming)
        {
            // The message lights loop over 52 frames while the standby LCD continues its own
            // 64-frame loop.
            SetFrame(_messageTracks, frame % 52);
            SetFrame(_standbyLcd, frame % 64);
            return;
        }
        if (_mode == ReceiverHardwareMode.Image)
        {
            // Detail LCDs play once and hold frame 71, which they reach after 3.55 s.
            SetFrame(_imageLcd, Math.Min(frame, 71));
            return;
        }
        if (_mode == ReceiverHardwareMode.Video)
        {
            SetFrame(_videoLcd, Math.Min(frame, 71));
            return;
        }
        if (_mode == ReceiverHardwareMode.Model)
        {
            SetFrame(_modelLcd, Math.Min(frame, 71));
        }
    }

    private void UpdateStartup(double delta)
    {
        if (!_startupRunning)
        {
            return;
        }

        _startupElapsed += delta;
        // Frames 0 to 109, about 5.5 s, clamped so a long tick cannot skip past the last frame.
        var frame = Math.Min((int)Math.Floor(_startupElapsed / FrameSeconds), 109);
        // Shown on every tick, because SetMode or a load can hide these tracks before startup
        // reaches this point.
        ShowTracks(_startupTracks);
        SetFrame(_startupTracks, frame);
        // On the last frame the startup views are hidden and the mode's ambient views take over.
        if (frame >= 109)
        {
            _startupRunning = false;
            HideTracks(_startupTracks);
            UpdateAmbientVisibility();
        }
    }

    private void UpdateAction(double delta)
    {
        if (_actionPhase == ActionPhase.None)
        {
            return;
        }
        _actionElapsed += delta;
        var frame = (int)Math.Floor(_actionElapsed / FrameSeconds);

        switch (_actionPhase)
        {
            case ActionPhase.Link:
                _linkPress.View.Visible = true;
                // The press plays frames 10 to 25. At 0.8 s it would reach 10 + 16 = 26, so it
                // holds 25 until it completes.
                SetFrame(_linkPress, Math.Min(10 + frame, 25));
                if (_actionElapsed >= 0.8)
                {
                    CompleteAction();
                }
                break;

            case ActionPhase.TicketButton:
                _ticketPress.View.Visible = true;
                // Frames 10 to 20. After 0.55 s the button is hidden and the feed phase starts
                // with its own clock at zero.
                SetFrame(_ticketPress, Math.Min(10 + frame, 20));
                if (_actionElapsed >= 0.55)
                {
                    _ticketPress.View.Visible = false;
                    BeginActionPhase(ActionPhase.TicketFeed);
                }
                break;

            case ActionPhase.TicketFeed:
                ShowTracks(_ticketFeedTracks);
                // The paper reaches frame 69 at 3.45 s, and the phase switches to the hold at 3.5
                // s.
                SetFrame(_ticketFeedTracks, Math.Min(frame, 69));
                if (_actionElapsed >= 3.5)
                {
                    BeginActionPhase(ActionPhase.TicketHold);
                }
                break;

            case ActionPhase.TicketHold:
                ShowTracks(_ticketFeedTracks);
                // The last feed frame stays on screen for 3 s before the action completes.
                SetFrame(_ticketFeedTracks, 69);
                if (_actionElapsed >= 3.0)
                {
                    CompleteAction();
                }
                break;

            case ActionPhase.Fault:
                // The static fault-off image is hidden while its animation runs. FinishAction
                // restores it through UpdateAmbientVisibility.
                _staticViews["fault"].Visible = false;
                ShowTracks(_faultTracks);
                SetFrame(_faultTracks, Math.Min(frame, 67));
                if (_actionElapsed >= 3.4)
                {
                    CompleteAction();
                }
                break;
        }
    }

    /// <summary>
    /// Resetting the elapsed time makes each phase's frames and timeout count from its own start.
    /// </summary>
    private void BeginActionPhase(ActionPhase phase)
    {
        _actionPhase = phase;
        _actionElapsed = 0;
    }

    private void CompleteAction() => ResetAction();

    private void UpdateProjector(double delta)
    {
        // Hides the projector on every idle tick, which keeps it hidden after a retract ends.
        if (_projectorPhase == ProjectorPhase.Idle)
        {
            HideProjectorTracks();
            return;
        }

        _projectorElapsed += delta;
        var frame = (int)Math.Floor(_projectorElapsed / FrameSeconds);
        if (_projectorPhase == ProjectorPhase.Deploying)
        {
            HideTracks(_projectorActiveTracks);
            HideTracks(_projectorRetractTracks);
            ShowTracks(_projectorDeployTracks);
            // For example, a start frame of 22 after 0.5 s (frame 10) gives 32. At 55 the
            // projector switches to the active loop.
            var absolute = Math.Min(_projectorStartFrame + frame, 55);
            SetFrame(_projectorDeployTracks, absolute);
            if (absolute >= 55)
            {
                _projectorPhase = ProjectorPhase.Active;
                _projectorElapsed = 0;
                _projectorStartFrame = 0;
            }
        }
        else if (_projectorPhase == ProjectorPhase.Active)
        {
            HideTracks(_projectorDeployTracks);
            HideTracks(_projectorRetractTracks);
            ShowTracks(_projectorActiveTracks);
            // The active tracks loop over 68 frames, counted from the moment deploying finished.
            SetFrame(_projectorActiveTracks, frame % 68);
        }
        else
        {
            HideTracks(_projectorDeployTracks);
            HideTracks(_projectorActiveTracks);
            ShowTracks(_projectorRetractTracks);
            // The retract counts up from its own start frame to 55 and then hides everything.
            var absolute = Math.Min(_projectorStartFrame + frame, 55);
            SetFrame(_projectorRetractTracks, absolute);
            if (absolute >= 55)
            {
                _projectorPhase = ProjectorPhase.Idle;
                HideProjectorTracks();
            }
        }
    }

    /// <summary>
    /// Fraction of full extension from 0 to 1. It uses unfloored elapsed time, so the value can
    /// fall between frames; for example, start 22 after 0.52 s gives (22 + 10.4) / 55 ≈ 0.59.
    /// </summary>
    private double GetProjectorProgress() => _projectorPhase switch
    {
        ProjectorPhase.Idle => 0,
        ProjectorPhase.Active => 1,
        ProjectorPhase.Deploying => Math.Clamp((_projectorStartFrame + _projectorElapsed / FrameSeconds) / 55, 0, 1),
        ProjectorPhase.Retracting => 1 - Math.Clamp((_projectorStartFrame + _projectorElapsed / FrameSeconds) / 55, 0, 1),
        _ => 0
    };

    private void HideProjectorTracks()
    {
        HideTracks(_projectorDeployTracks);
        HideTracks(_projectorActiveTracks);
        HideTracks(_projectorRetractTracks);
    }

    private TextureRect CreateStatic(string name, string assetKey, int x, int y, int width, int height)
    {
        var view = CreateView(name, x, y, width, height);
        view.Texture = LoadImage(assetKey);
        return view;
    }

    /// <summary>
    /// The region starts at frame 0 and the view starts hidden, so nothing shows until a timeline
    /// selects it.
    /// </summary>
    private Track CreateTrack(string name, string assetKey, int x, int y, int width, int height,
        int columns = DefaultAtlasColumns)
    {
        var atlas = new AtlasTexture
        {
            Atlas = LoadImage(assetKey),
            Region = new Rect2(Vector2.Zero, new Vector2(width, height))
        };
        var view = CreateView(name, x, y, width, height);
        view.Texture = atlas;
        view.Visible = false;
        return new Track
        {
            View = view,
            Texture = atlas,
            FrameSize = new Vector2I(width, height),
            Columns = columns
        };
    }

    /// <summary>
    /// IgnoreSize keeps the given rectangle whatever the texture size. Ignoring the mouse keeps the
    /// overlay from taking clicks meant for nodes below it.
    /// </summary>
    private TextureRect CreateView(string name, int x, int y, int width, int height)
    {
        var view = new TextureRect
        {
            Name = name,
            Position = new Vector2(x, y),
            Size = new Vector2(width, height),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // Children are drawn in the order they are added, so views created later, such as glows
        // after cores, appear on top.
        AddChild(view);
        return view;
    }

    /// <summary>
    /// The registry type is checked before loading. The exception is caught by _Ready and stops any
    /// further asset creation.
    /// </summary>
    private static Texture2D LoadImage(string assetKey)
    {
        var entry = AssetRegistry.Instance.GetRequiredAsset(assetKey);
        if (!string.Equals(entry.Type, "image", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Asset is not an image: {entry.AssetKey} ({entry.Type})");
        }
        return AssetRegistry.Instance.Load<Texture2D>(assetKey);
    }

    private static void SetFrame(Track track, int frame)
    {
        // Frames fill the grid row by row. For example, frame 25 with 8 columns is column 1, row
        // 3, which for a 58×58 frame is the region at (58, 174); projector frame 55 with 4 columns
        // is column 3, row 13.
        var column = frame % track.Columns;
        var row = frame / track.Columns;
        track.Texture.Region = new Rect2(
            column * track.FrameSize.X,
            row * track.FrameSize.Y,
            track.FrameSize.X,
            track.FrameSize.Y);
    }

    private static void SetFrame(IEnumerable<Track> tracks, int frame)
    {
        foreach (var track in tracks)
        {
            SetFrame(track, frame);
        }
    }

    private static void ShowTracks(IEnumerable<Track> tracks)
    {
        foreach (var track in tracks)
        {
            track.View.Visible = true;
        }
    }

    private static void HideTracks(IEnumerable<Track> tracks)
    {
        foreach (var track in tracks)
        {
            track.View.Visible = false;
        }
    }
}
