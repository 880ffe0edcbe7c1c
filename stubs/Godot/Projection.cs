// Stand-in for the Godot engine (GodotSharp 4.4.1): a 4×4 matrix, kept as its four columns.
namespace Godot;

public struct Projection
{
    public Vector4 X;
    public Vector4 Y;
    public Vector4 Z;
    public Vector4 W;
    public Projection(Vector4 x, Vector4 y, Vector4 z, Vector4 w) { X = x; Y = y; Z = z; W = w; }
}
