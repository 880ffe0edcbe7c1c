/*
 * Tests the anamorphosis tuner, which turns drags into camera angles and scores how close they are
 * to a target angle pair. A drag in pixels is scaled by Sensitivity into radians, and Tick
 * advances the phase. The phase is Chaos when far from the target and Resonance when close. It
 * moves to Collapsing once the lock fills and to Solved at the end of the collapse.
 */
using Godot;
using MisaDex.Gameplay.Screens.ModelDetail;

namespace MisaDex.Tests.ModelDetail;

public sealed class AnamorphosisTunerTests
{
    /// <summary>
    /// Target yaw and pitch, in radians.
    /// </summary>
    private static readonly Vector2 Target = new(0.6f, 0.3f);

    /// <summary>
    /// Angles move by minus the drag times Sensitivity. Dragging by (current − wanted) /
    /// Sensitivity therefore lands exactly on the wanted angles.
    /// </summary>
    private static void DragOnto(AnamorphosisTuner tuner, Vector2 angles) =>
        tuner.Drag((tuner.Angles - angles) / tuner.Sensitivity, 0.05f);

    [Fact]
    public void ScoreRisesTowardTheTargetAndAHeldResonanceCollapsesOnce()
    {
        var tuner = new AnamorphosisTuner(Target);
        var scores = new List<float>();
        var solved = 0;
        tuner.ScoreChanged += scores.Add;
        tuner.Solved += () => solved++;
        var start = tuner.Score;

        DragOnto(tuner, Target + new Vector2(0.5f, 0f));
        // At 0.5 rad off, the score must rise above the start but stay under 0.9.
        Assert.InRange(tuner.Score, start + 0.01f, 0.9f);
        // The last ScoreChanged value equals Score.
        Assert.Equal(tuner.Score, scores[^1]);
        tuner.Tick(0.1f, dragging: true);
        Assert.Equal(AnamorphosisPhase.Chaos, tuner.Phase);

        // 4° off: resonance, but the lock is lost when the player leaves it again.
        DragOnto(tuner, Target + new Vector2(Mathf.DegToRad(4f), 0f));
        // 0.4 s in resonance fills the lock halfway, so a full lock takes 0.8 s, which the later
        // 0.8 s tick supplies.
        tuner.Tick(0.4f, dragging: true);
        Assert.Equal(AnamorphosisPhase.Resonance, tuner.Phase);
        Assert.Equal(0.5f, tuner.LockProgress, 3);
        // Moving 0.3 rad away returns to Chaos and resets the lock to zero rather than keeping
        // partial progress.
        DragOnto(tuner, Target + new Vector2(0.3f, 0f));
        tuner.Tick(0.1f, dragging: true);
        Assert.Equal((AnamorphosisPhase.Chaos, 0f), (tuner.Phase, tuner.LockProgress));

        DragOnto(tuner, Target + new Vector2(Mathf.DegToRad(4f), 0f));
        tuner.Tick(0.8f, dragging: true);
        Assert.Equal(AnamorphosisPhase.Collapsing, tuner.Phase);
        // A drag during Collapsing must not move the angles, as the final Angles check shows.
        tuner.Drag(new Vector2(500, 0), 0.05f);
        tuner.Tick(0.6f, dragging: false);
        // 0.6 s is half the collapse, so the collapse lasts 1.2 s. The third tick runs past its
        // end, and Solved fires once with Score 1.
        Assert.Equal(0.5f, tuner.CollapseProgress, 3);
        tuner.Tick(0.6f, dragging: false);
        tuner.Tick(0.6f, dragging: false);
        Assert.Equal((AnamorphosisPhase.Solved, 1, 1f), (tuner.Phase, solved, tuner.Score));
        // The collapse glides the camera onto the target; drags after it change nothing.
        Assert.Equal(Target, tuner.Angles);
    }

    [Fact]
    public void ReleasedMotionCarriesOnAndSnapsOnlyWithinTheSnapRange()
    {
        // With collapsing off, only momentum and snapping move the tuner, and SnapDegrees sets the
        // snap range to 2°.
        var tuner = new AnamorphosisTuner(Target, collapsing: false) { SnapDegrees = 2f };
        DragOnto(tuner, Target + new Vector2(0.2f, 0f));
        var before = tuner.Angles;
        tuner.Drag(new Vector2(10, 0), 0.05f);
        // After the release, Tick carries the last drag's velocity on, beyond what the 10-pixel
        // drag moved by itself.
        tuner.Tick(0.05f, dragging: false);
        Assert.True(tuner.Angles.X < before.X - 10 * tuner.Sensitivity.X, "momentum carries the drag on");

        DragOnto(tuner, Target + new Vector2(Mathf.DegToRad(3f), 0f));
        // StopMotion clears momentum, so only snapping can change the angles during the tick.
        tuner.StopMotion();
        tuner.Tick(0.5f, dragging: false);
        // 3° lies outside the 2° snap range, so the error stays; 1.5° lies inside and snaps to
        // under 0.1°.
        Assert.Equal(3f, tuner.ErrorDegrees, 2);
        DragOnto(tuner, Target + new Vector2(Mathf.DegToRad(1.5f), 0f));
        tuner.StopMotion();
        tuner.Tick(0.5f, dragging: false);
        Assert.True(tuner.ErrorDegrees < 0.1f);
    }

    [Fact]
    public void AnglesStayWithinTheirLimitsAndYawWraps()
    {
        // A huge drag clamps both axes to the given limits. The −5000 drag gives +1.6 and the
        // +5000 drag gives −1.3, following the minus sign in how drags move the angles.
        var twist = new AnamorphosisTuner(Vector2.Zero, twist: true, limits: new Vector2(1.6f, 1.3f));
        twist.Drag(new Vector2(-5000, 5000), 0.05f);
        Assert.Equal(new Vector2(1.6f, -1.3f), twist.Angles);

        var orbit = new AnamorphosisTuner(new Vector2(Mathf.Pi - 0.05f, 0f));
        // Yaw lands just above −π, and pitch 2 is clamped to 1.45 rad under the default limits.
        DragOnto(orbit, new Vector2(-Mathf.Pi + 0.05f, 2f));
        Assert.Equal(1.45f, orbit.Angles.Y);
        // Drags pitch by exactly 1.45 rad, back to 0. Yaw stays at −π+0.05 against a target of
        // π−0.05.
        orbit.Drag(new Vector2(0, 1.45f / orbit.Sensitivity.Y), 0.05f);
        // 0.1 rad apart across ±π: the error is small, not a full turn.
        Assert.Equal(Mathf.RadToDeg(0.1f), orbit.ErrorDegrees, 1);
    }

    [Fact]
    public void EffectsTakeTheirShaderPatternByNameAndSettingsRejectASnapWiderThanResonance()
    {
        var hierarchical = VdeEffectCatalog.Get(VdeEffectId.HierarchicalClusters);
        Assert.Equal((false, 4, VdeInputMode.Orbit), (hierarchical.UsesChaosShader, hierarchical.ShaderPattern, hierarchical.InputMode));
        var twist = VdeEffectCatalog.Get(VdeEffectId.Twist);
        Assert.Equal((true, 4, VdeInputMode.Twist), (twist.UsesChaosShader, twist.ShaderPattern, twist.InputMode));
        Assert.Equal(0, VdeEffectCatalog.Get(VdeEffectId.Mirror).ShaderPattern);
        // Every effect's shader path must be a resource the loader can find.
        Assert.All(Enum.GetValues<VdeEffectId>(), id => Assert.True(ResourceLoader.Exists(VdeEffectCatalog.Get(id).ShaderPath)));

        // Validate rejects a snap range equal to the resonance range, and also zero grid
        // divisions.
        Assert.Throws<ArgumentOutOfRangeException>(() => new VdeChaosSettings { ResonanceDegrees = 2f, SnapDegrees = 2f }.Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() => new VdeChaosSettings { GridDivisions = 0 }.Validate());
    }
}
