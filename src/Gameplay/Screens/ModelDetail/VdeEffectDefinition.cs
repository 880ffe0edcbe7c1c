using System;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>
/// One scramble effect. Fold effects (VdePattern names) use the 4D fold shader and pass their
/// pattern; the others (ChaosPattern names) use the experiment shader and its control vector.
/// </summary>
public sealed record VdeEffectDefinition(
    VdeEffectId Id, string PatternName, bool UsesChaosShader, VdeInputMode InputMode, int ShaderPattern,
    string ShaderPath, float CollapseSeconds, float FramingExpansion, int PointSeedStride);

public static class VdeEffectCatalog
{
    private const string Effects = "res://gameplay/screens/model_detail/effects/";
    internal const string FoldShaderPath = Effects + "fold/PointFold.gdshader";
    internal const string ChaosShaderPath = Effects + "experiment/PointChaos.gdshader";

    public static VdeEffectDefinition Get(VdeEffectId id)
    {
        if (!Enum.IsDefined(id)) throw new ArgumentOutOfRangeException(nameof(id));
        var name = id.ToString();
        // The two pattern enums number the same names differently, so the shader index is found by name.
        if (Enum.TryParse<VdePattern>(name, out var fold))
            return new(id, name, false, VdeInputMode.Orbit, (int)fold, FoldShaderPath, 1.2f,
                name.StartsWith("FourD", StringComparison.Ordinal) ? 0.6f : 0.35f, 7919);
        var chaos = Enum.Parse<ChaosPattern>(name);
        return new(id, name, true, chaos == ChaosPattern.Twist ? VdeInputMode.Twist : VdeInputMode.Orbit, (int)chaos,
            ChaosShaderPath, 0.9f, 0f, 7919);
    }
}
