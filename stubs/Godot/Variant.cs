// Stand-in for the Godot engine (GodotSharp 4.4.1): Variant, StringName, NodePath and Callable as
// plain wrappers around .NET values.
using System.Globalization;

namespace Godot;

public enum Error
{
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    FileNotFound = 7,
    FileCantOpen = 12,
    FileCantWrite = 15,
    FileCorrupt = 16,
    InvalidParameter = 31,
}

public readonly struct Variant
{
    private readonly object? _value;
    private Variant(object? value) { _value = value; }
    public object? Obj => _value;
    public static Variant From<[System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.All)] T>(in T from) => new(from);
    public bool AsBool() => _value switch { bool b => b, null => false, string s => s.Length > 0, _ => Convert.ToDouble(_value, CultureInfo.InvariantCulture) != 0 };
    /// <summary>
    /// A whole float prints without a decimal point in this stub (1.0 gives "1"), unlike Godot,
    /// which keeps it ("1.0").
    /// </summary>
    public string AsString() => _value switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => _value.ToString() ?? "",
    };
    public Vector3[] AsVector3Array() => (Vector3[])_value!;
    public Color[] AsColorArray() => (Color[])_value!;
    public override string ToString() => AsString();

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new(from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(float from) => new(from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector3 from) => new(from);
    public static implicit operator Variant(Vector4 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(Transform3D from) => new(from);
    public static implicit operator Variant(Projection from) => new(from);
    public static implicit operator Variant(GodotObject? from) => new(from);
    public static implicit operator Variant(Vector3[] from) => new(from);
    public static implicit operator Variant(Color[] from) => new(from);
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;
    public StringName() { _name = ""; }
    public StringName(string name) { _name = name ?? ""; }
    public static implicit operator StringName(string from) => new(from);
    public static implicit operator string(StringName? from) => from?._name ?? "";
    public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
    public static bool operator !=(StringName? left, StringName? right) => !(left == right);
    public bool Equals(StringName? other) => other is not null && other._name == _name;
    public override bool Equals(object? obj) => obj is StringName other && Equals(other);
    public override int GetHashCode() => _name.GetHashCode();
    public override string ToString() => _name;
}

public sealed class NodePath : IEquatable<NodePath>
{
    private readonly string _path;
    public NodePath() { _path = ""; }
    public NodePath(string path) { _path = path ?? ""; }
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from._path;
    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath other && Equals(other);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

public readonly struct Callable
{
    public Delegate? Delegate { get; }
    public Callable(Delegate @delegate) { Delegate = @delegate; }
    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public Variant Call(params Variant[] args)
    {
        var parameters = Delegate!.Method.GetParameters();
        var values = new object?[parameters.Length];
        // Extra arguments are dropped and missing ones stay null in this stub, unlike Godot, which
        // rejects a call with the wrong number of arguments.
        for (var i = 0; i < parameters.Length && i < args.Length; i++)
            values[i] = GodotObject.ConvertVariant(args[i], parameters[i].ParameterType);
        var result = Delegate.DynamicInvoke(values);
        return Variant.From(result);
    }
}

public sealed class SignalAwaiter : System.Runtime.CompilerServices.INotifyCompletion
{
    private Action? _continuation;
    private Variant[] _result = [];
    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation();
        else _continuation += continuation;
    }
    internal void Complete(Variant[] result)
    {
        if (IsCompleted) return;
        IsCompleted = true;
        _result = result;
        var continuation = _continuation;
        _continuation = null;
        continuation?.Invoke();
    }
}
