/*
 * Runs a chapter's signals through two one-shot child timers. While standby is active, the
 * automatic timer waits AutomaticReceiveSeconds and then begins the next signal. That signal stays
 * incoming for IncomingSeconds before it counts as received. ConfigureChapter must come before
 * EnterStandby or any timeout, because GetRequiredState throws until a chapter is set. Each
 * received signal ends standby, so the caller must call EnterStandby again to arm the next one.
 */
using System;
using Godot;
using Timer = Godot.Timer;

namespace MisaDex.Gameplay.Story;

/// <summary>
/// Owns automatic signal reception. Standby starts the cadence; a received
/// signal ends standby.
/// </summary>
public partial class StoryFlowController : Node
{
    public const double DefaultAutomaticReceiveSeconds = 60.0;
    public const double DefaultIncomingSeconds = 5.0;

    [Export] public double AutomaticReceiveSeconds { get; set; } = DefaultAutomaticReceiveSeconds;
    [Export] public double IncomingSeconds { get; set; } = DefaultIncomingSeconds;

    private StoryChapterDefinition? _chapter;
    private StorySequenceState? _state;
    private Timer? _automaticReceiveTimer;
    private Timer? _incomingTimer;
    private bool _standbyActive;

    public event Action<StorySignalDefinition>? IncomingStarted;
    public event Action<StorySignalDefinition>? SignalReceived;

    public override void _Ready()
    {
        // The timers pick up the property values here, but each Start call below passes the
        // current value, so later changes to the exported properties apply from the next
        // countdown.
        _automaticReceiveTimer = CreateTimer(
            AutomaticReceiveSeconds,
            HandleAutomaticReceiveTimeout);
        _incomingTimer = CreateTimer(
            IncomingSeconds,
            HandleIncomingTimeout);
    }

    public override void _ExitTree()
    {
        if (_automaticReceiveTimer != null)
        {
            _automaticReceiveTimer.Timeout -= HandleAutomaticReceiveTimeout;
        }

        if (_incomingTimer != null)
        {
            _incomingTimer.Timeout -= HandleIncomingTimeout;
        }
    }

    public void ConfigureChapter(StoryChapterDefinition chapter)
    {
        ArgumentNullException.ThrowIfNull(chapter);
        // Replacement is only allowed while idle and before any signal has been received. After
        // the first receipt this controller stays bound to its chapter.
        if (_standbyActive || _state?.Incoming != null || _state?.ReceivedCount > 0)
        {
            throw new InvalidOperationException(
                "Story chapter cannot be replaced while its sequence is active or has progress.");
        }

        // Both timers are stopped so that a countdown started for the old chapter cannot fire
        // against the new state.
        _automaticReceiveTimer?.Stop();
        _incomingTimer?.Stop();
        _chapter = chapter;
        _state = new StorySequenceState(chapter.Signals);
    }

    /// <summary>Begins watching for automatic radio contact.</summary>
    public void EnterStandby()
    {
        GetRequiredState();
        // Repeated calls return here and leave a running countdown untouched instead of restarting
        // it.
        if (_standbyActive) return;

        _standbyActive = true;
        ArmAutomaticReceive();
    }

    /// <summary>Leaves standby without interrupting an already incoming signal.</summary>
    public void LeaveStandby()
    {
        // The incoming timer keeps running, so an in-flight signal still completes and raises
        // SignalReceived.
        _standbyActive = false;
        _automaticReceiveTimer?.Stop();
    }

    internal void CancelPendingReceiveForDebug()
    {
        LeaveStandby();
        _incomingTimer?.Stop();
        // Unlike LeaveStandby, this also drops the in-flight signal, so no SignalReceived follows.
        _state?.CancelIncoming();
    }

    private void TryReceiveNextAutomatically()
    {
        StorySequenceState state = GetRequiredState();
        // Nothing starts if standby ended before the timeout or if the state offers no next
        // signal.
        if (!_standbyActive || !state.TryBeginNext(out StorySignalDefinition? signal)) return;

        _automaticReceiveTimer!.Stop();
        _incomingTimer!.Start(IncomingSeconds);
        IncomingStarted?.Invoke(signal);
        GD.Print($"Incoming started: sequence={signal.Sequence}, id={signal.Id}, " +
                 $"trigger=Automatic, duration={IncomingSeconds:0.###}s");
    }

    private Timer CreateTimer(double waitTime, Action timeoutHandler)
    {
        // OneShot means each countdown fires once and has to be re-armed through Start.
        Timer timer = new() { OneShot = true, WaitTime = waitTime };
        timer.Timeout += timeoutHandler;
        // The timer is added as a child so that it runs inside this node's scene tree.
        AddChild(timer);
        return timer;
    }

    private void ArmAutomaticReceive()
    {
        StorySequenceState state = GetRequiredState();
        // Arming is skipped while a signal is incoming or the chapter is complete. The second
        // check also makes state.Next safe to read in the log below.
        if (!_standbyActive || state.Incoming != null || state.IsComplete) return;

        _automaticReceiveTimer!.Start(AutomaticReceiveSeconds);
        GD.Print($"Automatic receive armed: chapter={_chapter!.Id}, next={state.Next.Code}, " +
                 $"delay={AutomaticReceiveSeconds:0.###}s");
    }

    private void HandleAutomaticReceiveTimeout() => TryReceiveNextAutomatically();

    private void HandleIncomingTimeout()
    {
        StorySequenceState state = GetRequiredState();
        StorySignalDefinition? signal = state.CompleteIncoming();
        // A null result raises no event and leaves standby as it was.
        if (signal == null) return;

        // Standby is cleared on every receipt, and nothing here re-arms the automatic timer.
        _standbyActive = false;
        SignalReceived?.Invoke(signal);
        GD.Print($"Signal received: chapter={_chapter!.Id}, sequence={signal.Sequence}, " +
                 $"id={signal.Id}, received={state.ReceivedCount}/{state.TotalCount}");
    }

    private StorySequenceState GetRequiredState() =>
        _state ?? throw new InvalidOperationException(
            $"{nameof(StoryFlowController)} must be configured with a chapter before use.");
}
