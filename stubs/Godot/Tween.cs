// Stand-in for the Godot engine (GodotSharp 4.4.1): tweens run on the scene tree's clock. Steps run
// in order; tweeners added in parallel mode share a step. Values are interpolated with the chosen
// transition and ease.
namespace Godot;

public partial class Tween : RefCounted
{
    /// <summary>
    /// Elastic, Bounce and Spring ease as Linear in this stub (see the fallback in Ease), unlike
    /// Godot, which gives each of them its own curve.
    /// </summary>
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }
    public enum EaseType { In, Out, InOut, OutIn }

    private readonly Node? _boundNode;
    private readonly List<List<Tweener>> _steps = [];
    private bool _parallel;
    private int _loops = 1;
    private int _loopsDone;
    private int _currentStep;
    private bool _running = true;
    private bool _valid = true;
    internal TransitionType DefaultTransition = TransitionType.Linear;
    internal EaseType DefaultEase = EaseType.InOut;

    internal Tween(Node? boundNode) { _boundNode = boundNode; }

    public event Action? Finished;
    public event Action<long>? LoopFinished;
    public event Action<long>? StepFinished;

    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    public Tween Chain() { _parallel = false; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
    public Tween SetTrans(TransitionType trans) { DefaultTransition = trans; return this; }
    public Tween SetEase(EaseType ease) { DefaultEase = ease; return this; }
    public void Kill() { _valid = false; _running = false; }
    public void Pause() => _running = false;
    public void Play() => _running = true;
    public bool IsRunning() => _running && _valid;
    public bool IsValid() => _valid;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(this, @object, property, finalVal, duration));
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(this, method, from, to, duration));
    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(this, callback));

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_steps.Count == 0 || !_parallel) _steps.Add([]);
        _steps[^1].Add(tweener);
        return tweener;
    }

    internal bool Step(double delta)
    {
        if (!_valid) return false;
        if (_boundNode != null && !IsInstanceValid(_boundNode)) { _valid = false; return false; }
        if (!_running) return true;
        if (_boundNode != null && (!_boundNode.IsInsideTree() || !_boundNode.CanProcess())) return true;
        if (_steps.Count == 0) { _valid = false; return false; }
        var remaining = delta;
        while (remaining >= 0 && _valid)
        {
            var step = _steps[_currentStep];
            var used = 0.0;
            var done = true;
            foreach (var tweener in step)
            {
                var left = tweener.Advance(remaining);
                used = Math.Max(used, remaining - left);
                done &= tweener.IsFinished;
            }
            if (!done) return true;
            StepFinished?.Invoke(_currentStep);
            remaining -= used;
            _currentStep++;
            if (_currentStep < _steps.Count) continue;
            _loopsDone++;
            // LoopFinished fires here after the last loop too, in this stub, unlike Godot, which
            // sends only finished once the final loop ends.
            LoopFinished?.Invoke(_loopsDone - 1);
            if (_loops > 0 && _loopsDone >= _loops)
            {
                _valid = false;
                _running = false;
                Finished?.Invoke();
                return false;
            }
            _currentStep = 0;
            foreach (var tweener in _steps.SelectMany(tweeners => tweeners)) tweener.Reset();
            if (used <= 0) return true;
        }
        return _valid;
    }

    internal static float Ease(float t, TransitionType trans, EaseType ease)
    {
        // Any transition without a case here, namely Elastic, Bounce and Spring, falls back to the
        // linear curve in this stub.
        static float In(float x, TransitionType trans) => trans switch
        {
            TransitionType.Linear => x,
            TransitionType.Sine => 1 - MathF.Cos(x * MathF.PI / 2),
            TransitionType.Quad => x * x,
            TransitionType.Cubic => x * x * x,
            TransitionType.Quart => x * x * x * x,
            TransitionType.Quint => x * x * x * x * x,
            TransitionType.Expo => x == 0 ? 0 : MathF.Pow(2, 10 * (x - 1)),
            TransitionType.Circ => 1 - MathF.Sqrt(1 - x * x),
            TransitionType.Back => x * x * (2.70158f * x - 1.70158f),
            _ => x,
        };
        return ease switch
        {
            EaseType.In => In(t, trans),
            EaseType.Out => 1 - In(1 - t, trans),
            EaseType.InOut => t < 0.5f ? In(t * 2, trans) / 2 : 1 - In((1 - t) * 2, trans) / 2,
            _ => t < 0.5f ? (1 - In(1 - t * 2, trans)) / 2 : 0.5f + In(t * 2 - 1, trans) / 2,
        };
    }

    /// <summary>
    /// Values of types not matched here, such as Vector4, Quaternion or Rect2, stay at the start
    /// value and jump to the final one when weight reaches 1 in this stub, unlike Godot, which
    /// interpolates them.
    /// </summary>
    internal static Variant Interpolate(Variant from, Variant to, float weight) => (from.Obj, to.Obj) switch
    {
        (float a, float b) => a + (b - a) * weight,
        (double a, double b) => a + (b - a) * weight,
        (int a, int b) => (int)MathF.Round(a + (b - a) * weight),
        (Vector2 a, Vector2 b) => a.Lerp(b, weight),
        (Vector3 a, Vector3 b) => a.Lerp(b, weight),
        (Color a, Color b) => a.Lerp(b, weight),
        (float or double or int or long, float or double or int or long) =>
            Convert.ToDouble(from.Obj) + (Convert.ToDouble(to.Obj) - Convert.ToDouble(from.Obj)) * weight,
        _ => weight >= 1 ? to : from,
    };
}

public abstract partial class Tweener : RefCounted
{
    protected readonly Tween Owner;
    protected double Elapsed;
    protected double Delay;
    protected Tween.TransitionType? Trans;
    protected Tween.EaseType? EaseMode;
    public bool IsFinished { get; protected set; }
    public event Action? Finished;
    private protected Tweener(Tween owner) { Owner = owner; }

    /// <summary>Runs for up to <paramref name="delta"/> seconds; returns the time left over.</summary>
    internal abstract double Advance(double delta);
    internal virtual void Reset() { Elapsed = 0; IsFinished = false; }
    protected void Finish() { IsFinished = true; Finished?.Invoke(); }
    protected float Weight(double duration) =>
        Tween.Ease(duration <= 0 ? 1f : (float)Math.Clamp((Elapsed - Delay) / duration, 0, 1), Trans ?? Owner.DefaultTransition, EaseMode ?? Owner.DefaultEase);

    /// <summary>Advances a tweener that has a delay and a duration; returns the time left over.</summary>
    protected double AdvanceTimed(double delta, double duration, Action<float> apply, Action? start)
    {
        if (IsFinished) return delta;
        var before = Elapsed;
        Elapsed += delta;
        if (Elapsed < Delay) return 0;
        if (before < Delay || (before == 0 && Delay == 0)) start?.Invoke();
        apply(Weight(duration));
        if (Elapsed - Delay < duration) return 0;
        Finish();
        return Elapsed - Delay - duration;
    }
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant? _from;
    private Variant _initial;

    internal PropertyTweener(Tween owner, GodotObject target, string property, Variant final, double duration) : base(owner)
    {
        _target = target; _property = property; _final = final; _duration = duration;
    }

    public PropertyTweener From(Variant value) { _from = value; return this; }
    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { EaseMode = ease; return this; }

    internal override double Advance(double delta) => AdvanceTimed(delta, _duration, weight =>
    {
        if (!IsInstanceValid(_target)) return;
        PropertyPath.Set(_target, _property, Tween.Interpolate(_initial, _final, weight));
    }, () => _initial = _from ?? PropertyPath.Get(_target, _property));
}

public partial class MethodTweener : Tweener
{
    private readonly Callable _method;
    private readonly Variant _from;
    private readonly Variant _to;
    private readonly double _duration;

    internal MethodTweener(Tween owner, Callable method, Variant from, Variant to, double duration) : base(owner)
    {
        _method = method; _from = from; _to = to; _duration = duration;
    }
    public MethodTweener SetTrans(Tween.TransitionType trans) { Trans = trans; return this; }
    public MethodTweener SetEase(Tween.EaseType ease) { EaseMode = ease; return this; }

    internal override double Advance(double delta) =>
        AdvanceTimed(delta, _duration, weight => _method.Call(Tween.Interpolate(_from, _to, weight)), null);
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    internal CallbackTweener(Tween owner, Callable callback) : base(owner) { _callback = callback; }
    internal override double Advance(double delta) => AdvanceTimed(delta, 0, _ => { }, () => _callback.Call());
}

/// <summary>Reads and writes a property path such as "modulate:a" by reflection (stand-in engine use).</summary>
internal static class PropertyPath
{
    public static Variant Get(GodotObject target, string path)
    {
        var parts = path.Split(':');
        var value = target.Get(parts[0]).Obj;
        foreach (var part in parts.Skip(1)) value = Member(value!.GetType(), part).GetValue(value);
        return Variant.From(value);
    }

    public static void Set(GodotObject target, string path, Variant value)
    {
        var parts = path.Split(':');
        if (parts.Length == 1) { target.Set(parts[0], value); return; }
        var root = target.Get(parts[0]).Obj!;
        // Only the first subname after the property is written in this stub, so a deeper path such
        // as "a:b:c" sets b, unlike Godot's indexed set, which follows every subname.
        var field = Member(root.GetType(), parts[1]);
        field.SetValue(root, GodotObject.ConvertVariant(value, field.FieldType));
        target.Set(parts[0], Variant.From(root));
    }

    private static System.Reflection.FieldInfo Member(Type type, string name) =>
        type.GetField(name.ToUpperInvariant()) ?? type.GetField(GodotObject.ToPascalCase(name))
        ?? throw new InvalidOperationException($"{type.Name} has no member {name}.");
}
