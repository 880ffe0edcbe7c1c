// Stand-in for the Godot engine (GodotSharp 4.4.1): the scene tree, its frame clock, timers and
// tweens. The host (tests, the start program) creates a SceneTree and advances it with Step.
namespace Godot;

public partial class MainLoop : GodotObject
{
}

public partial class SceneTree : MainLoop
{
    private readonly List<Tween> _tweens = [];
    private readonly List<SceneTreeTimer> _timers = [];
    private readonly List<Node> _deleteQueue = [];
    private readonly List<Action> _deferredCalls = [];
    private (MouseButton Button, ulong Msec, Vector2 Position) _lastPress;

    /// <summary>The tree that the stand-in engine runs now (the engine has one main loop).</summary>
    internal static SceneTree? Current { get; private set; }

    public Window Root { get; }
    public bool Paused { get; set; }
    /// <summary>Set by Quit; the tree is freed at the end of that frame and the host ends its loop (stand-in host use).</summary>
    public int? ExitCode { get; private set; }

    public event Action? ProcessFrame;

    /// <summary>Creates the tree and its root window, the main window, which has the focus (stand-in host use).</summary>
    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root" };
        Root.GrabFocus();
        Root.EnterAsRoot(this);
    }

    public void Quit(int exitCode = 0) => ExitCode = exitCode;

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
        _timers.Add(timer);
        return timer;
    }

    internal void AddTween(Tween tween) => _tweens.Add(tween);
    internal void QueueDelete(Node node) => _deleteQueue.Add(node);
    internal void QueueDeferredCall(Action call) => _deferredCalls.Add(call);
    internal void NodeExited(Node node)
    {
        if (Root.GetViewport() is { } viewport && viewport.FocusOwner == node) viewport.FocusOwner = null;
    }

    /// <summary>
    /// Advances the engine by one frame of <paramref name="delta"/> seconds: the clock, _Process on
    /// every node that processes, timers, tweens, awaits that resumed (when the host runs on a
    /// GodotSynchronizationContext, as the engine's main thread does), deferred calls, then the deferred deletions.
    /// After a frame in which Quit was called the main loop ends: the root leaves the tree (every
    /// node's _ExitTree runs) and is freed, and later calls do nothing (stand-in host use).
    /// </summary>
    public void Step(double delta)
    {
        if (!IsInstanceValid(Root)) return;
        Time.Advance(delta);
        ProcessFrame?.Invoke();
        foreach (var node in Root.SelfAndDescendants().ToArray())
        {
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() || !node.CanProcess()) continue;
            node.InternalProcess(delta);
            if (node.IsProcessing()) node._Process(delta);
            node._PhysicsProcess(delta);
        }
        foreach (var timer in _timers.ToArray())
        {
            if (Paused && !timer.ProcessAlways) continue;
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            timer.TimeLeft = 0;
            _timers.Remove(timer);
            timer.EmitTimeout();
        }
        foreach (var tween in _tweens.ToArray())
        {
            if (!tween.Step(delta)) _tweens.Remove(tween);
        }
        (SynchronizationContext.Current as GodotSynchronizationContext)?.ExecutePendingContinuations();
        FlushDeferredCalls();
        FlushDeletions();
        if (ExitCode is null) return;
        Root.ExitAsRoot();
        Root.Free();
    }

    /// <summary>Steps frames of <paramref name="frameSeconds"/> until <paramref name="seconds"/> have passed (stand-in host use).</summary>
    public void Advance(double seconds, double frameSeconds = 1.0 / 60.0)
    {
        for (var elapsed = 0.0; elapsed < seconds - 1e-9; elapsed += frameSeconds) Step(Math.Min(frameSeconds, seconds - elapsed));
    }

    private void FlushDeferredCalls()
    {
        while (_deferredCalls.Count > 0)
        {
            var call = _deferredCalls[0];
            _deferredCalls.RemoveAt(0);
            call();
        }
    }

    private void FlushDeletions()
    {
        while (_deleteQueue.Count > 0)
        {
            var node = _deleteQueue[0];
            _deleteQueue.RemoveAt(0);
            node.Free();
        }
    }

    /// <summary>
    /// Delivers an input event as the window's input would (stand-in host use). As the engine's
    /// display server does, a press of the button last pressed, within 400 ms and 5 pixels of that
    /// press, comes as a double click.
    /// </summary>
    public void PushInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: < MouseButton.WheelUp or > MouseButton.WheelRight } press)
        {
            var now = Time.GetTicksMsec();
            if (press.ButtonIndex == _lastPress.Button && now - _lastPress.Msec < 400 && press.Position.DistanceTo(_lastPress.Position) < 5)
            {
                press.DoubleClick = true;
                _lastPress = default;
            }
            else _lastPress = (press.ButtonIndex, now, press.Position);
        }
        Root.PushInput(@event);
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public double TimeLeft { get; set; }
    internal bool ProcessAlways;
    public event Action? Timeout;
    internal void EmitTimeout() => Timeout?.Invoke();
}

public partial class Timer : Node
{
    private double _timeLeft;
    private bool _running;
    public double WaitTime { get; set; } = 1.0;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public bool Paused { get; set; }
    public event Action? Timeout;

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        _timeLeft = WaitTime;
        _running = true;
    }
    public void Stop() => _running = false;

    public override void _Notification(int what)
    {
        if (what == (int)NotificationReady && Autostart) Start();
    }

    internal override void InternalProcess(double delta)
    {
        if (!_running || Paused) return;
        _timeLeft -= delta;
        if (_timeLeft > 0) return;
        if (OneShot) _running = false;
        else _timeLeft += WaitTime;
        Timeout?.Invoke();
    }

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }
}

public static class Time
{
    private static double _seconds;
    internal static void Advance(double delta) => _seconds += delta;
    public static ulong GetTicksMsec() => (ulong)(_seconds * 1000.0);
    public static ulong GetTicksUsec() => (ulong)(_seconds * 1_000_000.0);
}
