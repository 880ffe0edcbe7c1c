using System;
using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>
/// The tuning puzzle's rules. Angles are camera (yaw, pitch) in radians, or the two twist axes; a
/// drag moves them, the score rises as they near TargetAngles. Within ResonanceDegrees the phase is
/// Resonance and a hold of HoldSeconds fills LockProgress; then Collapsing runs CollapseSeconds and
/// the puzzle is Solved. When released within SnapDegrees the angles ease onto the target.
/// </summary>
internal sealed class AnamorphosisTuner
{
    internal const float HoldSeconds = 0.8f;
    /// <summary>The angular error at which the score reaches zero.</summary>
    internal const float ScoreRangeDegrees = 90f;
    private const float MaxPitch = 1.45f;
    private readonly bool _twist;
    private readonly Vector2? _limits;
    private readonly bool _collapsing;
    private Vector2 _velocity;

    /// <param name="collapsing">Whether the collapse also glides the angles onto the target; a
    /// continuous session leaves them where the player aligned them.</param>
    public AnamorphosisTuner(Vector2 targetAngles, bool twist = false, Vector2? limits = null, bool collapsing = true)
    {
        TargetAngles = targetAngles;
        _twist = twist;
        _limits = limits;
        _collapsing = collapsing;
        Sensitivity = twist ? new Vector2(0.004f, 0.004f) : new Vector2(0.006f, 0.006f);
        Reset();
    }

    public Vector2 Angles { get; private set; }
    public Vector2 TargetAngles { get; }
    public Vector2 Sensitivity { get; set; }
    public float Score { get; private set; }
    /// <summary>Fine alignment: 1 on target, 0 at four resonance widths away.</summary>
    public float SignalQuality { get; private set; }
    public float LockProgress { get; private set; }
    public float CollapseProgress { get; private set; }
    public AnamorphosisPhase Phase { get; private set; }
    public float ResonanceDegrees { get; set; } = 6f;
    public float SnapDegrees { get; set; } = 2f;
    public float CollapseSeconds { get; set; } = 1.2f;
    public event Action? Solved;
    public event Action<float>? ScoreChanged;

    /// <summary>The error in degrees; yaw wraps (a twist has no wrap).</summary>
    public float ErrorDegrees
    {
        get
        {
            var delta = Angles - TargetAngles;
            if (!_twist) delta.X = Mathf.Wrap(delta.X, -Mathf.Pi, Mathf.Pi);
            return Mathf.RadToDeg(delta.Length());
        }
    }

    /// <summary>The unit direction from the model centre toward a camera at (yaw, pitch).</summary>
    public static Vector3 Direction(Vector2 angles) =>
        new(Mathf.Sin(angles.X) * Mathf.Cos(angles.Y), Mathf.Sin(angles.Y), Mathf.Cos(angles.X) * Mathf.Cos(angles.Y));

    /// <summary>Back to chaos: the angles start scrambled away from the target.</summary>
    public void Reset()
    {
        _velocity = Vector2.Zero;
        Angles = Clamp(TargetAngles + (_limits is { } l ? new Vector2(l.X * 0.8f, -l.Y * 0.7f) : new Vector2(1.1f, -0.45f)));
        Phase = AnamorphosisPhase.Chaos;
        LockProgress = CollapseProgress = 0f;
        UpdateScore();
    }

    /// <summary>A pointer drag of <paramref name="relative"/> pixels over <paramref name="seconds"/>.</summary>
    public void Drag(Vector2 relative, float seconds)
    {
        if (Phase is AnamorphosisPhase.Collapsing or AnamorphosisPhase.Solved) return;
        var step = relative * Sensitivity;
        Angles = Clamp(Angles - step);
        _velocity = -step / Mathf.Clamp(seconds, 1f / 240f, 0.1f);
        UpdateScore();
    }

    public void StopMotion() => _velocity = Vector2.Zero;

    public void Tick(float seconds, bool dragging)
    {
        if (Phase == AnamorphosisPhase.Solved || !(seconds > 0f) || !float.IsFinite(seconds)) return;
        if (Phase == AnamorphosisPhase.Collapsing)
        {
            CollapseProgress = Math.Min(1f, CollapseProgress + seconds / Math.Max(CollapseSeconds, 0.001f));
            if (_collapsing) Angles = Angles.Lerp(TargetAngles, 1f - Mathf.Exp(-10f * seconds));
            if (CollapseProgress >= 1f)
            {
                if (_collapsing) Angles = TargetAngles;
                Phase = AnamorphosisPhase.Solved;
                UpdateScore();
                Solved?.Invoke();
            }
            return;
        }
        // A pointer held still loses its flick within about a tenth of a second.
        if (dragging) _velocity *= Mathf.Exp(-30f * seconds);
        else
        {
            // Released: momentum carries on and fades; near the target the angles are pulled in.
            Angles = Clamp(Angles + _velocity * seconds);
            _velocity *= Mathf.Exp(-6f * seconds);
            if (ErrorDegrees <= SnapDegrees) Angles = Angles.Lerp(TargetAngles, 1f - Mathf.Exp(-8f * seconds));
        }
        UpdateScore();
        if (ErrorDegrees <= ResonanceDegrees)
        {
            Phase = AnamorphosisPhase.Resonance;
            LockProgress = Math.Min(1f, LockProgress + seconds / HoldSeconds);
            if (LockProgress >= 1f) { Phase = AnamorphosisPhase.Collapsing; StopMotion(); }
        }
        else
        {
            Phase = AnamorphosisPhase.Chaos;
            LockProgress = 0f;
        }
    }

    private Vector2 Clamp(Vector2 angles) => _limits is { } limits
        ? angles.Clamp(-limits, limits)
        : new Vector2(angles.X, Mathf.Clamp(angles.Y, -MaxPitch, MaxPitch));

    private void UpdateScore()
    {
        var error = ErrorDegrees;
        SignalQuality = Mathf.Clamp(1f - error / (4f * ResonanceDegrees), 0f, 1f);
        var score = Phase == AnamorphosisPhase.Solved ? 1f : Mathf.Clamp(1f - error / ScoreRangeDegrees, 0f, 1f);
        if (score == Score) return;
        Score = score;
        ScoreChanged?.Invoke(score);
    }
}
