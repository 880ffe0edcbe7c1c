/*
 * Drives a receiver's hardware panel in Godot: it loads the panel textures once when the node is
 * ready, wires six buttons to handlers, and raises LinkRequested or ExitRequested after the
 * matching animation ends. Link, ticket, fault and power presses run as fire-and-forget async
 * actions that share one busy flag, so only one of them plays at a time and every button is
 * disabled while it does. Mode and track presses act at once through the music controller. A
 * single lifetime token, cancelled when the node leaves the tree, stops pending actions and stops
 * them from touching nodes afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MisaDex.AssetSystem.Runtime;
using Godot;
using Timer = Godot.Timer;

namespace MisaDex.Gameplay.Receiver;

public partial class ReceiverShell : Control
{
    private const string ReceiverShellAssetKey = "ui.receiver.shell";
    /// <summary>
    /// Knob angles indexed by the track number that SelectNextTrack returns, so that index must
    /// stay within 0–5.
    /// </summary>
    private static readonly float[] TrackRotations = [-15f, 15f, 45f, 75f, 105f, 135f];
    /// <summary>
    /// Cancelled in _ExitTree; every input action receives this token.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();

    private ReceiverHardwareStatusLayer? _statusLayer;
    private ReceiverMusicController? _musicController;
    private TextureRect? _modeKnob;
    private TextureRect? _trackKnob;
    private TextureRect? _powerView;
    private Button? _faultButton;
    private Button? _modeButton;
    private Button? _trackButton;
    private Button? _powerButton;
    private Button? _linkButton;
    private Button? _ticketButton;
    private Texture2D? _modeLeftTexture;
    private Texture2D? _modeRightTexture;
    private Texture2D? _powerUpTexture;
    private AtlasTexture? _powerPressTexture;
    private ReceiverHardwareMode _mode;
    private bool _ticketAvailable;
    private bool _isHardwareBusy;

    public event Action? LinkRequested;
    public event Action? ExitRequested;

    public override void _Ready()
    {
        var shell = GetNode<TextureRect>("Shell");
        var status = GetNode<Label>("Status");
        _statusLayer = GetNode<ReceiverHardwareStatusLayer>("HardwareStatusLayer");
        _musicController = GetNode<ReceiverMusicController>("MusicController");
        _modeKnob = GetNode<TextureRect>("ModeKnob");
        _trackKnob = GetNode<TextureRect>("TrackKnob");
        _powerView = GetNode<TextureRect>("PowerView");
        _faultButton = GetNode<Button>("FaultButton");
        _modeButton = GetNode<Button>("ModeButton");
        _trackButton = GetNode<Button>("TrackButton");
        _powerButton = GetNode<Button>("PowerButton");
        _linkButton = GetNode<Button>("LinkButton");
        _ticketButton = GetNode<Button>("TicketButton");
        _faultButton.Pressed += HandleFaultPressed;
        _modeButton.Pressed += HandleModePressed;
        _trackButton.Pressed += HandleTrackPressed;
        _powerButton.Pressed += HandlePowerPressed;
        _linkButton.Pressed += HandleLinkPressed;
        _ticketButton.Pressed += HandleTicketPressed;
        // Any failed load, including a non-image asset rejected by LoadImage, hides the shell and
        // shows an error label instead of throwing out of _Ready.
        try
        {
            shell.Texture = AssetRegistry.Instance.Load<Texture2D>(ReceiverShellAssetKey);
            _modeLeftTexture = LoadImage("ui.receiver.control.mode.left");
            _modeRightTexture = LoadImage("ui.receiver.control.mode.right");
            _powerUpTexture = LoadImage("ui.receiver.control.power.up");
            _modeKnob.Texture = _modeLeftTexture;
            _trackKnob.Texture = _modeLeftTexture;
            // Rotation turns around the pivot, so centring it makes the knob spin in place.
            _trackKnob.PivotOffset = _trackKnob.Size / 2;
            _trackKnob.RotationDegrees = TrackRotations[0];
            GetNode<TextureRect>("VolumeKnob").Texture = LoadImage("ui.receiver.control.volume.fixed");
            _powerPressTexture = new AtlasTexture
            {
                Atlas = LoadImage("ui.receiver.control.power.press"),
                Region = new Rect2(0, 0, 1672, 941)
            };
            _powerView.Texture = _powerUpTexture;
            status.Visible = false;
        }
        catch (Exception exception)
        {
            shell.Visible = false;
            status.Text = "RECEIVER SHELL LOAD ERROR";
            GD.PushError($"Unable to show receiver shell: {exception.Message}");
        }
        // Runs even after a load failure, so the buttons still get their enabled state.
        UpdateControlAvailability();
    }

    public override void _ExitTree()
    {
        // Cancel first, so any pending finally block sees the token cancelled and skips its reset.
        _lifetimeCancellation.Cancel();
        if (GodotObject.IsInstanceValid(_statusLayer))
            _statusLayer.CancelAction();
        // A null button means _Ready never wired the handlers, so there is nothing to unsubscribe.
        if (_faultButton is null)
            return;
        _faultButton.Pressed -= HandleFaultPressed;
        _modeButton!.Pressed -= HandleModePressed;
        _trackButton!.Pressed -= HandleTrackPressed;
        _powerButton!.Pressed -= HandlePowerPressed;
        _linkButton!.Pressed -= HandleLinkPressed;
        _ticketButton!.Pressed -= HandleTicketPressed;
    }

    public void SetHardwareMode(ReceiverHardwareMode mode)
    {
        _mode = mode;
        _statusLayer!.SetMode(mode);
        UpdateControlAvailability();
    }

    public void SetTicketAvailable(bool available)
    {
        _ticketAvailable = available;
        UpdateControlAvailability();
    }

    /// <summary>
    /// Like every async handler, the busy check is repeated inside, because a press can land before
    /// UpdateControlAvailability has disabled the buttons.
    /// </summary>
    private void HandleLinkPressed() => StartInputAction(HandleLinkPressedAsync);

    private async Task HandleLinkPressedAsync(CancellationToken cancellationToken)
    {
        if (_isHardwareBusy)
            return;
        SetHardwareBusy(true);
        try
        {
            // WaitAsync stops waiting when the node exits; the play task itself is not cancelled
            // by it.
            await _statusLayer!.PlayAsync(ReceiverHardwareControl.Link).WaitAsync(cancellationToken);
            // Keeps LinkRequested from firing after the node has left the tree.
            cancellationToken.ThrowIfCancellationRequested();
            LinkRequested?.Invoke();
        }
        finally
        {
            FinishHardwareAction(cancellationToken);
        }
    }

    private void HandleTicketPressed()
        => StartInputAction(cancellationToken => RunHardwareActionAsync(ReceiverHardwareControl.Ticket, cancellationToken));

    private void HandleFaultPressed()
        => StartInputAction(cancellationToken => RunHardwareActionAsync(ReceiverHardwareControl.Fault, cancellationToken));
    /// <summary>
    /// Not gated by the busy flag beyond the disabled button, and runs synchronously.
    /// </summary>
    private void HandleModePressed()
    {
        bool musicEnabled = _musicController!.Toggle();
        _modeKnob!.Texture = musicEnabled ? _modeRightTexture : _modeLeftTexture;
    }

    private void HandleTrackPressed()
    {
        int trackIndex = _musicController!.SelectNextTrack();
        _trackKnob!.RotationDegrees = TrackRotations[trackIndex];
    }

    private void HandlePowerPressed() => StartInputAction(HandlePowerPressedAsync);

    private async Task HandlePowerPressedAsync(CancellationToken cancellationToken)
    {
        if (_isHardwareBusy)
            return;
        SetHardwareBusy(true);
        _powerView!.Texture = _powerPressTexture;
        try
        {
            for (int frame = 0; frame < 5; frame++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Steps the region along the strip: frames 0 to 4 start at x = 0, 1672, 3344, 5016
                // and 6688.
                _powerPressTexture!.Region = new Rect2(frame * 1672, 0, 1672, 941);
                // Five waits of 0.29 s make the press animation last about 1.45 s before
                // ExitRequested is raised.
                await ToSignal(GetTree().CreateTimer(0.29d), Timer.SignalName.Timeout);
                cancellationToken.ThrowIfCancellationRequested();
            }
            ExitRequested?.Invoke();
        }
        finally
        {
            // After an exit or a cancellation the view and busy flag are left as they are, because
            // the node is going away.
            if (!cancellationToken.IsCancellationRequested && IsInsideTree())
            {
                _powerView!.Texture = _powerUpTexture;
                SetHardwareBusy(false);
            }
        }
    }

    private async Task RunHardwareActionAsync(ReceiverHardwareControl control, CancellationToken cancellationToken)
    {
        if (_isHardwareBusy)
            return;
        SetHardwareBusy(true);
        try
        {
            await _statusLayer!.PlayAsync(control).WaitAsync(cancellationToken);
        }
        finally
        {
            FinishHardwareAction(cancellationToken);
        }
    }

    /// <summary>
    /// The task is discarded; RunInputActionSafelyAsync catches its exceptions, so none go
    /// unobserved.
    /// </summary>
    private void StartInputAction(Func<CancellationToken, Task> action)
        => _ = RunInputActionSafelyAsync(action, _lifetimeCancellation.Token);

    private static async Task RunInputActionSafelyAsync(Func<CancellationToken, Task> action, CancellationToken cancellationToken)
    {
        try
        {
            await action(cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            GD.PushError($"Receiver hardware input failed: {exception}");
        }
    }

    private void FinishHardwareAction(CancellationToken cancellationToken)
    {
        // Skips the reset when the node is exiting or the status layer is gone. In those cases the
        // busy flag stays set and the buttons stay disabled.
        if (cancellationToken.IsCancellationRequested || !IsInsideTree() || !GodotObject.IsInstanceValid(_statusLayer))
            return;
        _statusLayer!.ResetAction();
        SetHardwareBusy(false);
    }

    private void SetHardwareBusy(bool busy)
    {
        _isHardwareBusy = busy;
        UpdateControlAvailability();
    }

    private void UpdateControlAvailability()
    {
        // Null before _Ready has run: SetHardwareMode or SetTicketAvailable may be called first
        // and only store their values.
        if (_faultButton is null)
            return;
        _faultButton.Disabled = _isHardwareBusy;
        _modeButton!.Disabled = _isHardwareBusy;
        _trackButton!.Disabled = _isHardwareBusy;
        _powerButton!.Disabled = _isHardwareBusy;
        _linkButton!.Disabled = ShouldDisableLink(_isHardwareBusy);
        // The ticket button also needs SetTicketAvailable(true); it starts disabled because the
        // flag defaults to false.
        _ticketButton!.Disabled = _isHardwareBusy || !_ticketAvailable;
    }

    internal static bool ShouldDisableLink(bool isHardwareBusy)
        => isHardwareBusy;

    private static Texture2D LoadImage(string assetKey)
    {
        var descriptor = AssetRegistry.Instance.GetRequiredAsset(assetKey);
        // The descriptor is checked before loading, so an asset of the wrong type fails with its
        // key and type in the message.
        if (!string.Equals(descriptor.Type, "image", StringComparison.Ordinal))
            throw new InvalidOperationException($"Asset is not an image: {descriptor.AssetKey} ({descriptor.Type})");
        return AssetRegistry.Instance.Load<Texture2D>(assetKey);
    }
}
