// Stand-in for the Godot engine (GodotSharp 4.4.1): 3D nodes and meshes. Transforms are kept and
// composed; nothing is rendered.
namespace Godot;

public partial class Node3D : Node
{
    private bool _visible = true;
    public Transform3D Transform { get; set; } = Transform3D.Identity;
    public bool Visible
    {
        get => _visible;
        set { if (_visible == value) return; _visible = value; VisibilityChanged?.Invoke(); }
    }
    public event Action? VisibilityChanged;
    public Vector3 Position { get => Transform.Origin; set => Transform = new(Transform.Basis, value); }
    public Transform3D GlobalTransform
    {
        get => ParentTransform() * Transform;
        set => Transform = ParentTransform().AffineInverse() * value;
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => GlobalTransform = new(GlobalTransform.Basis, value);
    }
    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set => GlobalTransform = new(value, GlobalTransform.Origin);
    }
    private Transform3D ParentTransform() => GetParent() is Node3D parent ? parent.GlobalTransform : Transform3D.Identity;
    public bool IsVisibleInTree()
    {
        for (Node? node = this; node != null; node = node.GetParent())
            if (node is Node3D spatial && !spatial.Visible) return false;
        return IsInsideTree();
    }
    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
    /// <summary>
    /// The useModelFront argument is ignored, so the node always faces its -Z axis.
    /// </summary>
    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        GlobalTransform = new Transform3D(GlobalTransform.Basis, position).LookingAt(target, up);
}

public partial class Camera3D : Node3D
{
    public enum ProjectionType { Perspective, Orthogonal, Frustum }
    public ProjectionType Projection { get; set; }
    public float Fov { get; set; } = 75;
    public float Size { get; set; } = 1;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000;
    public bool Current { get; set; }
    public bool IsPositionBehind(Vector3 worldPoint) => (GlobalTransform.AffineInverse() * worldPoint).Z >= -Near;
    /// <summary>Perspective projection into the camera's viewport (the field of view is vertical).</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        // Projection and Size are not read, so orthogonal and frustum cameras still unproject as
        // perspective. Godot honors the projection mode.
        var local = GlobalTransform.AffineInverse() * worldPoint;
        var size = GetViewport() is SubViewport sub ? (Vector2)sub.Size : GetViewport().GetVisibleRect().Size;
        var scale = size.Y * 0.5f / MathF.Tan(Mathf.DegToRad(Fov) * 0.5f) / -local.Z;
        return new Vector2(size.X * 0.5f + local.X * scale, size.Y * 0.5f - local.Y * scale);
    }
}

public partial class VisualInstance3D : Node3D { }

public partial class GeometryInstance3D : VisualInstance3D
{
    public float Transparency { get; set; }
    public Aabb CustomAabb { get; set; }
}

public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly Dictionary<int, Material?> _overrides = [];
    public Mesh? Mesh { get; set; }
    public Material? GetSurfaceOverrideMaterial(int surface) => _overrides.GetValueOrDefault(surface);
    public void SetSurfaceOverrideMaterial(int surface, Material? material) => _overrides[surface] = material;
}

public partial class Mesh : Resource
{
    public enum ArrayType { Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5, Index = 12, Max = 13 }
    public enum PrimitiveType { Points, Lines, LineStrip, Triangles, TriangleStrip }
    public virtual int GetSurfaceCount() => 0;
    public virtual Collections.Array SurfaceGetArrays(int surfIdx) => [];
    public virtual Aabb GetAabb() => new();
}

public partial class ArrayMesh : Mesh
{
    private readonly List<(PrimitiveType Primitive, Collections.Array Arrays)> _surfaces = [];
    public override int GetSurfaceCount() => _surfaces.Count;
    public override Collections.Array SurfaceGetArrays(int surfIdx) => _surfaces[surfIdx].Arrays;
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays) => _surfaces.Add((primitive, arrays));
    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) => _surfaces[surfIdx].Primitive;
    public override Aabb GetAabb()
    {
        Aabb? box = null;
        foreach (var (_, arrays) in _surfaces)
            if (arrays.Count > 0 && arrays[0].Obj is Vector3[] vertices)
                foreach (var vertex in vertices) box = box?.Expand(vertex) ?? new Aabb(vertex, Vector3.Zero);
        return box ?? new Aabb();
    }
}
