using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>One mesh surface under a chaos material: what to restore and what replaces it.</summary>
internal sealed record VdeSurfaceBinding(MeshInstance3D Mesh, int Surface, Material? Original, Aabb OriginalAabb, Aabb ChaosAabb, ShaderMaterial Chaos);

/// <summary>The fold pattern's world-space frame, as passed to the fold shader.</summary>
internal readonly record struct VdePatternSettings(Vector3 ReferenceCamera, Vector3 GridOrigin, float CellSize, float Amplitude,
    float ReferenceDistance, float NoiseScale, uint Seed, Vector3 Center, float FoldDepth, float NebulaThickness);
