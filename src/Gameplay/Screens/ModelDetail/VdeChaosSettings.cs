using System;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>How a model's point cloud is scrambled and how close the player must tune.</summary>
public sealed class VdeChaosSettings
{
    public int Seed { get; init; } = 1;
    /// <summary>Scramble amplitude as a share of the model's diagonal.</summary>
    public float ScrambleStrength { get; init; } = 0.35f;
    public int GridDivisions { get; init; } = 6;
    public float NoiseFrequency { get; init; } = 3f;
    public float FourDDepthStrength { get; init; } = 1f;
    public float NebulaThickness { get; init; } = 0.08f;
    public float ResonanceDegrees { get; init; } = 6f;
    public float SnapDegrees { get; init; } = 2f;
    public VdeEffectId Effect { get; init; } = VdeEffectId.Clusters;
    /// <summary>The three-stage SIG27 session instead of one puzzle.</summary>
    public bool ContinuousCollapse { get; init; }

    public void Validate()
    {
        if (!Enum.IsDefined(Effect)) throw new ArgumentOutOfRangeException(nameof(Effect));
        if (GridDivisions < 1) throw new ArgumentOutOfRangeException(nameof(GridDivisions));
        foreach (var (value, name) in new[] { (ScrambleStrength, nameof(ScrambleStrength)), (NoiseFrequency, nameof(NoiseFrequency)),
            (FourDDepthStrength, nameof(FourDDepthStrength)), (NebulaThickness, nameof(NebulaThickness)), (SnapDegrees, nameof(SnapDegrees)) })
            if (!float.IsFinite(value) || value < 0) throw new ArgumentOutOfRangeException(name);
        if (!float.IsFinite(ResonanceDegrees) || ResonanceDegrees <= SnapDegrees)
            throw new ArgumentOutOfRangeException(nameof(ResonanceDegrees), "Resonance must be wider than the snap.");
    }
}
