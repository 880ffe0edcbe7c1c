using System;
using System.Collections.Generic;
using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>Model scans are point clouds: every surface draws points, coloured per vertex.</summary>
internal static class PointCloudElevationColor
{
    public static bool IsPointCloud(Mesh? mesh)
    {
        if (mesh is not ArrayMesh array || array.GetSurfaceCount() == 0) return false;
        for (var surface = 0; surface < array.GetSurfaceCount(); surface++)
            if (array.SurfaceGetPrimitiveType(surface) != Mesh.PrimitiveType.Points) return false;
        return true;
    }

    /// <summary>The plain material of a scanned point: unshaded, sized, its vertex colour as albedo.</summary>
    public static StandardMaterial3D CreateMaterial() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        VertexColorUseAsAlbedo = true,
        UsePointSize = true,
        PointSize = 2f,
    };
}

/// <summary>The 4D fold: weight and rotation that fold the scrambled cloud back as the score rises.</summary>
internal static class PointCloudVdeOperator
{
    /// <summary>The fold is momentary: none in full chaos or when aligned, most half way (4s(1−s)).</summary>
    public static float FoldWeight(float score)
    {
        var s = Mathf.Clamp(score, 0f, 1f);
        return 4f * s * (1f - s);
    }

    /// <summary>The remaining error (yaw wrapped), shrinking to zero as the score reaches 1.</summary>
    public static Vector2 FoldAngles(Vector2 angles, Vector2 target, float score) =>
        new Vector2(Mathf.Wrap(angles.X - target.X, -Mathf.Pi, Mathf.Pi), angles.Y - target.Y) * (1f - Mathf.Clamp(score, 0f, 1f));

    /// <summary>Rotation in the XW plane by the yaw error, then the YW plane by the pitch error.</summary>
    public static Projection FoldRotation(Vector2 fold)
    {
        float c = Mathf.Cos(fold.X), s = Mathf.Sin(fold.X), c2 = Mathf.Cos(fold.Y), s2 = Mathf.Sin(fold.Y);
        return new Projection(new Vector4(c, 0, 0, s), new Vector4(-s * s2, c2, 0, c * s2),
            new Vector4(0, 0, 1, 0), new Vector4(-s * c2, -s2, 0, c * c2));
    }
}

/// <summary>The experiment shaders' control: (yaw error, pitch error, score, error length).</summary>
internal static class PointCloudChaosOperator
{
    public static Vector4 Controls(Vector2 angles, Vector2 target, float score)
    {
        var error = PointCloudVdeOperator.FoldAngles(angles, target, 0f);
        return new Vector4(error.X, error.Y, score, error.Length());
    }
}

/// <summary>
/// SIG27's three stages: the field (scene bounds), then the body and the core, each a root node
/// under the viewer's ContentRoot, tuned from its own start offset with its own seed and grid.
/// </summary>
internal static class Sig27CollapseStages
{
    private static readonly string[] Names = ["OUTER FIELD", "SIGNAL BODY", "CORE"];
    private static readonly string[][] Roots = [["Field"], ["Body"], ["Core"]];

    public static string Name(int stage) => Names[Check(stage)];
    public static IEnumerable<string> RootNames(int stage) => Roots[Check(stage)];
    /// <summary>Stage 0's solution relative to the story camera.</summary>
    public static Vector2 TargetOffset(int stage) => Check(stage) == 0 ? new Vector2(0.25f, 0.1f) : Vector2.Zero;
    /// <summary>How far from its solution each stage starts.</summary>
    public static Vector2 StartOffset(int stage) => Check(stage) switch
    {
        0 => new Vector2(0.9f, -0.35f),
        1 => new Vector2(-0.7f, 0.3f),
        _ => new Vector2(0.6f, 0.45f),
    };
    public static int Seed(int stage) => 2700 + 17 * Check(stage);
    public static int GridDivisions(int stage) => 6 + 2 * Check(stage);

    private static int Check(int stage) =>
        stage is >= 0 and < 3 ? stage : throw new ArgumentOutOfRangeException(nameof(stage));
}
