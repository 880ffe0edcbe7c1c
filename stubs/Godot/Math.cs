// Stand-in for the Godot engine (GodotSharp 4.4.1): the math value types that src/ uses, with
// GodotSharp's names and signatures, computing plainly.
namespace Godot;

/// <summary>
/// Most functions here have a single float overload; Godot's Mathf also has int and double
/// overloads of Abs, Clamp, Min and Max, among others.
/// </summary>
public static class Mathf
{
    public const float Pi = MathF.PI;
    public const float Tau = MathF.Tau;
    public static float Abs(float s) => MathF.Abs(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Ceil(float s) => MathF.Ceiling(s);
    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Cos(float s) => MathF.Cos(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static float Exp(float s) => MathF.Exp(s);
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static float RadToDeg(float rad) => rad * (180f / Pi);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float LerpAngle(float from, float to, float weight)
    {
        var difference = (to - from) % Tau;
        var distance = (2f * difference) % Tau - difference;
        return from + distance * weight;
    }
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Round(float s) => MathF.Round(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float PosMod(float a, float b) { var c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
    public static float Wrap(float value, float min, float max) { var range = max - min; return range == 0 ? min : min + PosMod(value - min, range); }
    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to)) return from;
        var x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3 - 2 * x);
    }
    public static bool IsEqualApprox(float a, float b) => a == b || Abs(a - b) < Max(0.00001f * Abs(a), 0.00001f);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);
    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Mathf.Clamp(X, min.X, max.X), Mathf.Clamp(Y, min.Y, max.Y));
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static Vector2I Up => new(0, -1);
    public static Vector2I Down => new(0, 1);
    public static Vector2I Left => new(-1, 0);
    public static Vector2I Right => new(1, 0);
    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator /(Vector2I a, int s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

/// <summary>
/// Unlike Godot's Vector3, this declares no == or != operators, so only Equals compares values.
/// </summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public readonly bool IsFinite() => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Z);
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
    public readonly Vector3 Normalized() { var l = Length(); return l == 0 ? this : new(X / l, Y / l, Z / l); }
    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;
    public readonly Vector3 Cross(Vector3 with) => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);
    public readonly Vector3 Lerp(Vector3 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight, Z + (to.Z - Z) * weight);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static Vector3 operator /(Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}

/// <summary>
/// Only the fields and a constructor exist here; Godot's Vector4 also has arithmetic operators,
/// Length and the other vector methods.
/// </summary>
public struct Vector4
{
    public float X;
    public float Y;
    public float Z;
    public float W;
    public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
}

/// <summary>
/// Unlike Godot's Rect2, this declares no == or != operators.
/// </summary>
public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
    public Vector2 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector2 GetCenter() => Position + Size / 2;
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

/// <summary>
/// Unlike Godot's Rect2I, this declares no == or != operators.
/// </summary>
public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; }
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new(x, y), new(width, height)) { }
    public Vector2I End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly bool Encloses(Rect2I b) =>
        b.Position.X >= Position.X && b.Position.Y >= Position.Y && b.End.X <= End.X && b.End.Y <= End.Y;
    public readonly Rect2I Merge(Rect2I b)
    {
        var begin = new Vector2I(Math.Min(Position.X, b.Position.X), Math.Min(Position.Y, b.Position.Y));
        var end = new Vector2I(Math.Max(End.X, b.End.X), Math.Max(End.Y, b.End.Y));
        return new(begin, end - begin);
    }
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
}

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }
    /// <summary>Reads "#rrggbb", "#rrggbbaa", "rrggbb" or "rrggbbaa" hex codes.</summary>
    public Color(string code)
    {
        var hex = code.TrimStart('#');
        if (hex.Length is not (6 or 8)) throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        float Channel(int index) => Convert.ToInt32(hex.Substring(index * 2, 2), 16) / 255f;
        R = Channel(0); G = Channel(1); B = Channel(2); A = hex.Length == 8 ? Channel(3) : 1f;
    }
    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
    public readonly Color Blend(Color over)
    {
        var sa = 1f - over.A;
        var a = A * sa + over.A;
        if (a == 0) return new(0, 0, 0, 0);
        return new((R * A * sa + over.R * over.A) / a, (G * A * sa + over.G * over.A) / a, (B * A * sa + over.B * over.A) / a, a);
    }
    public static Color operator -(Color a, Color b) => new(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A);
    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
    public static Color operator *(Color a, float s) => new(a.R * s, a.G * s, a.B * s, a.A * s);
    public static Color operator /(Color a, float s) => new(a.R / s, a.G / s, a.B / s, a.A / s);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

/// <summary>
/// Only White is defined here; Godot's Colors lists every named color.
/// </summary>
public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public struct Basis
{
    public Vector3 X { get; set; }
    public Vector3 Y { get; set; }
    public Vector3 Z { get; set; }
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }
    public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));
    public readonly float Determinant() => X.Dot(Y.Cross(Z));
    public readonly Basis Transposed() => new(new(X.X, Y.X, Z.X), new(X.Y, Y.Y, Z.Y), new(X.Z, Y.Z, Z.Z));
    public readonly Basis Inverse()
    {
        var det = Determinant();
        var r0 = Y.Cross(Z) / det; var r1 = Z.Cross(X) / det; var r2 = X.Cross(Y) / det;
        return new Basis(r0, r1, r2).Transposed();
    }
    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    public readonly Transform3D AffineInverse() { var inverse = Basis.Inverse(); return new(inverse, inverse * -Origin); }
    /// <summary>
    /// This interpolates each basis column linearly, so for a 90-degree turn the halfway column of
    /// (1, 0, 0) and (0, 1, 0) is (0.5, 0.5, 0), about 0.707 long. Godot's InterpolateWith instead
    /// slerps the rotation and interpolates scale and origin separately.
    /// </summary>
    public readonly Transform3D InterpolateWith(Transform3D transform, float weight) =>
        new(new Basis(Basis.X.Lerp(transform.Basis.X, weight), Basis.Y.Lerp(transform.Basis.Y, weight), Basis.Z.Lerp(transform.Basis.Z, weight)),
            Origin.Lerp(transform.Origin, weight));
    /// <summary>
    /// There is no useModelFront parameter here; Godot's LookingAt takes one to aim +Z instead of
    /// -Z at the target.
    /// </summary>
    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null)
    {
        var z = (Origin - target).Normalized();
        var x = (up ?? Vector3.Up).Cross(z).Normalized();
        var y = z.Cross(x);
        return new(new Basis(x, y, z), Origin);
    }
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
}

public struct Transform2D
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;
    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
    public Transform2D(float rotation, Vector2 origin) : this(new(MathF.Cos(rotation), MathF.Sin(rotation)), new(-MathF.Sin(rotation), MathF.Cos(rotation)), origin) { }
    public readonly Vector2 Scale => new(X.Length(), MathF.Sign(X.X * Y.Y - X.Y * Y.X) * Y.Length());
    public static Transform2D Identity => new(new(1, 0), new(0, 1), Vector2.Zero);
    public readonly Transform2D AffineInverse()
    {
        var det = X.X * Y.Y - X.Y * Y.X;
        var x = new Vector2(Y.Y, -X.Y) / det;
        var y = new Vector2(-Y.X, X.X) / det;
        var inverse = new Transform2D(x, y, Vector2.Zero);
        inverse.Origin = -(inverse.X * Origin.X + inverse.Y * Origin.Y);
        return inverse;
    }
    public static Vector2 operator *(Transform2D t, Vector2 v) => t.X * v.X + t.Y * v.Y + t.Origin;
    public static Transform2D operator *(Transform2D a, Transform2D b) =>
        new(a.X * b.X.X + a.Y * b.X.Y, a.X * b.Y.X + a.Y * b.Y.Y, a * b.Origin);
}

public struct Aabb
{
    public Vector3 Position { get; set; }
    public Vector3 Size { get; set; }
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
    public Vector3 End { readonly get => Position + Size; set => Size = value - Position; }
    public readonly Vector3 GetCenter() => Position + Size / 2f;
    public readonly Aabb Grow(float by) => new(Position - new Vector3(by, by, by), Size + new Vector3(by, by, by) * 2);
    public readonly Aabb Expand(Vector3 point)
    {
        var begin = new Vector3(MathF.Min(Position.X, point.X), MathF.Min(Position.Y, point.Y), MathF.Min(Position.Z, point.Z));
        var end = new Vector3(MathF.Max(End.X, point.X), MathF.Max(End.Y, point.Y), MathF.Max(End.Z, point.Z));
        return new(begin, end - begin);
    }
}
