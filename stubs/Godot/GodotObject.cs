// Stand-in for the Godot engine (GodotSharp 4.4.1): objects, attributes and signals. A signal is a
// C# event; EmitSignal and ToSignal find that event by name, as the engine's binding would.
using System.Linq.Expressions;
using System.Reflection;

namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) { Path = path; }
    public string Path { get; }
}

public enum PropertyHint { None = 0, Range = 1, Enum = 2, File = 13, MultilineText = 18 }

public class GodotObject : IDisposable
{
    /// <summary>
    /// Instance ids here simply count up from 1; Godot's ids come from its object database and are
    /// not a plain count.
    /// </summary>
    private static ulong _nextInstanceId = 1;
    private readonly ulong _instanceId = _nextInstanceId++;
    private bool _freed;
    public const long NotificationPredelete = 1;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance._freed;
    public ulong GetInstanceId() => _instanceId;
    public virtual void _Notification(int what) { }
    public void Free() => Destroy();
    /// <summary>
    /// Dispose here only suppresses finalization and leaves the object valid for IsInstanceValid;
    /// in Godot it releases the managed wrapper's native handle.
    /// </summary>
    public void Dispose() { GC.SuppressFinalize(this); }
    internal virtual void Destroy()
    {
        if (_freed) return;
        _freed = true;
        _Notification((int)NotificationPredelete);
    }

    public Variant Get(StringName property) =>
        TryGetDynamic(property, out var value) ? value : Variant.From(FindProperty(property)?.GetValue(this));
    public void Set(StringName property, Variant value)
    {
        if (TrySetDynamic(property, value)) return;
        // An unknown property throws here; Godot's Set leaves the object unchanged and raises
        // nothing.
        var info = FindProperty(property) ?? throw new InvalidOperationException($"{GetType().Name} has no property {property}.");
        info.SetValue(this, ConvertVariant(value, info.PropertyType));
    }

    /// <summary>Properties an object answers itself, as the engine's _get and _set do (stand-in engine use).</summary>
    internal virtual bool TryGetDynamic(string property, out Variant value)
    {
        value = default;
        return false;
    }

    internal virtual bool TrySetDynamic(string property, Variant value) => false;

    private PropertyInfo? FindProperty(string name)
    {
        var pascal = ToPascalCase(name);
        return GetType().GetProperty(pascal, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    internal static string ToPascalCase(string name) =>
        string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(part => char.ToUpperInvariant(part[0]) + part[1..]));

    internal static object? ConvertVariant(Variant value, Type type)
    {
        var raw = value.Obj;
        if (raw == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(raw)) return raw;
        if (type == typeof(Variant)) return value;
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt64(raw));
        if (type == typeof(StringName)) return new StringName(value.AsString());
        if (type == typeof(NodePath)) return new NodePath(value.AsString());
        if (type == typeof(string)) return value.AsString();
        return Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Calls the named method at the end of the frame (SceneTree.Step), as the engine does.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var info = GetType().GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            ?? throw new InvalidOperationException($"{GetType().Name} has no method {method}.");
        var values = info.GetParameters().Select((parameter, i) => ConvertVariant(args[i], parameter.ParameterType)).ToArray();
        SceneTree.Current?.QueueDeferredCall(() => { if (IsInstanceValid(this)) info.Invoke(this, values); });
        return default;
    }

    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        var field = FindSignalField(GetType(), signal);
        if (field == null)
        {
            if (FindSignal(GetType(), signal) == null) GD.PushError($"Can't emit non-existing signal \"{signal}\".");
            return Error.Unavailable;
        }
        if (field.GetValue(this) is not Delegate handlers) return Error.Ok;
        var parameters = handlers.Method.GetParameters();
        var invoke = handlers.GetType().GetMethod("Invoke")!.GetParameters();
        var values = new object?[invoke.Length];
        for (var i = 0; i < invoke.Length; i++)
            values[i] = i < args.Length ? ConvertVariant(args[i], invoke[i].ParameterType) : null;
        foreach (var handler in handlers.GetInvocationList())
        {
            try { handler.DynamicInvoke(values); }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                // A handler's exception propagates out of EmitSignal here and skips the remaining
                // handlers; in Godot the engine logs the exception and emission goes on.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
        return Error.Ok;
    }

    /// <summary>Completes when <paramref name="source"/> emits <paramref name="signal"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        var info = FindSignal(source.GetType(), signal) ?? throw new InvalidOperationException($"{source.GetType().Name} has no signal {signal}.");
        Delegate? handler = null;
        Action<object?[]> complete = values =>
        {
            info.RemoveEventHandler(source, handler);
            awaiter.Complete(values.Select(value => Variant.From(value)).ToArray());
        };
        handler = CreateHandler(info.EventHandlerType!, complete);
        info.AddEventHandler(source, handler);
        return awaiter;
    }

    private static Delegate CreateHandler(Type handlerType, Action<object?[]> callback)
    {
        var parameters = handlerType.GetMethod("Invoke")!.GetParameters()
            .Select(parameter => Expression.Parameter(parameter.ParameterType, parameter.Name)).ToArray();
        var array = Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))));
        var body = Expression.Invoke(Expression.Constant(callback), array);
        return Expression.Lambda(handlerType, body, parameters).Compile();
    }

    private static EventInfo? FindSignal(Type type, string name) =>
        type.GetEvent(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

    private static FieldInfo? FindSignalField(Type? type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType)) return field;
        }
        return null;
    }

    /// <summary>
    /// This is empty here; Godot's GodotObject.SignalName lists the object's own signals, such as
    /// ScriptChanged and PropertyListChanged.
    /// </summary>
    public class SignalName
    {
    }
}

/// <summary>
/// This is empty here, with no reference counting and no Reference or Unreference methods; Godot's
/// RefCounted frees itself when its count reaches zero.
/// </summary>
public class RefCounted : GodotObject
{
}
