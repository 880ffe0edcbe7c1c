/*
 * Drives the main screen's button motion. After Bind attaches a fixed set of buttons, PlayEnter
 * plays a staggered slide-in, and buttons scale on hover, focus and press. A shader-driven ring
 * also appears on the hovered or focused button. Each button's rest position, signal handlers,
 * ring node, ring state and running tweens are kept in dictionaries keyed by the button, and
 * ApplyFinalState resets them all to the resting look. PlayEnter throws until Bind has run, and
 * Bind throws if buttons are already bound. _ExitTree kills the tweens, unhooks the signals and
 * empties the tables.
 */
using Godot;
using System.Collections.Generic;

namespace MisaDex.Gameplay.Screens.Main.Motion;

public partial class MainScreenMotionController : Control
{
    /// <summary>
    /// Setting the same value does nothing and raises no event; every real change raises
    /// ReducedMotionChanged.
    /// </summary>
    [Export]
    public bool ReducedMotion
    {
        get => _reducedMotion;
        set
        {
            if (_reducedMotion == value)
            {
                return;
            }

            _reducedMotion = value;

            // Turning reduced motion on snaps running motion back to rest, but only once buttons
            // are bound; turning it off needs no reset because later interactions start tweens
            // again.
            if (_reducedMotion &&
                _buttons.Count > 0)
            {
                Cancel();
            }

            ReducedMotionChanged?.Invoke();
        }
    }

    /// <summary>
    /// Target scale while a button is hovered or focused; PressedScale takes priority while the
    /// button is held, see ResolveTargetScale.
    /// </summary>
    [Export]
    public Vector2 HoverScale = new(1.05f, 1.05f);

    [Export]
    public Vector2 PressedScale = new(0.985f, 0.985f);

    /// <summary>
    /// Ring scale at the start of each hover loop; the ring shrinks from this to 1 over
    /// RingLoopDuration seconds, then restarts.
    /// </summary>
    [Export]
    public float RingStartScale = 1.25f;

    [Export]
    public float RingLoopDuration = 1.0f;

    [Export]
    public float RingIntensity = 1.2f;

    [Export]
    public float FocusRingIntensity = 1.6f;

    /// <summary>
    /// Multipliers for the dim half of focus breathing: with the defaults, intensity falls from 1.6
    /// to 1.6 × 0.35 = 0.56 and ring scale from 1 to 0.94, each over FocusBreatheDurationSeconds.
    /// </summary>
    [Export]
    public float FocusBreatheDim = 0.35f;

    [Export]
    public float FocusBreatheScaleDim = 0.94f;

    [Export]
    public double FocusBreatheDurationSeconds = 1.1;

    /// <summary>
    /// Entry timing: button i starts after i × 0.045 s and takes 0.24 s, so with four buttons the
    /// last (index 3) starts at 0.135 s and settles at 0.375 s.
    /// </summary>
    private const double EnterDurationSeconds = 0.24;
    private const double EnterStaggerSeconds = 0.045;
    private const double FeedbackDurationSeconds = 0.1;
    private const string RingShaderPath =
        "res://gameplay/screens/main/motion/shaders/CollapsingRing.gdshader";
    private const double FocusFadeDurationSeconds = 0.15;
    private static readonly NodePath PositionProperty = new("position");
    private static readonly NodePath ScaleProperty = new("scale");
    /// <summary>
    /// Buttons start the entry 18 pixels left of rest, e.g. a rest position of (100, 200) starts at
    /// (82, 200).
    /// </summary>
    private static readonly Vector2 EnterOffset = new(-18, 0);

    /// <summary>
    /// Loaded on the first Bind and shared by every ring; if the load fails it stays null, which
    /// hides the rings and turns off all ring animation.
    /// </summary>
    private Shader _ringShader;

    private enum RingVisualState
    {
        None,
        Hover,
        Focus,
    }

    /// <summary>
    /// Bind order, which also sets each button's entry delay; the dictionaries below use these
    /// buttons as keys.
    /// </summary>
    private readonly List<MainScreenButton> _buttons = [];
    /// <summary>
    /// Positions captured at Bind; every reset and entry tween returns buttons here, so layout
    /// changes after Bind are not picked up.
    /// </summary>
    private readonly Dictionary<MainScreenButton, Vector2> _restPositions = [];
    private readonly Dictionary<MainScreenButton, Tween> _feedbackTweens = [];
    private readonly Dictionary<MainScreenButton, ButtonSubscriptions> _subscriptions = [];
    private readonly HashSet<MainScreenButton> _pressedButtons = [];
    private readonly Dictionary<MainScreenButton, TextureRect> _hoverRings = [];
    private readonly Dictionary<MainScreenButton, Tween> _ringTweens = [];
    /// <summary>
    /// Last ring state applied per button, compared in RefreshAllRingStates so a ring animation
    /// restarts only when the state actually changes.
    /// </summary>
    private readonly Dictionary<MainScreenButton, RingVisualState> _ringStates = [];
    private Tween _enterTween;
    private bool _reducedMotion;

    public event System.Action ReducedMotionChanged;

    /// <summary>
    /// Validates the whole list before changing anything, so a null or repeated button throws with
    /// nothing bound. It then gives each button a clip material, records its rest position, centers
    /// its pivot so scaling grows from the middle, hooks its signals and adds a ring. Finally it
    /// applies the resting look.
    /// </summary>
    public void Bind(IReadOnlyList<MainScreenButton> buttons)
    {
        System.ArgumentNullException.ThrowIfNull(buttons);

        if (_buttons.Count > 0)
        {
            throw new System.InvalidOperationException(
                "Main screen motion is already bound.");
        }

        if (buttons.Count == 0)
        {
            throw new System.ArgumentException(
                "Main screen motion requires at least one button.",
                nameof(buttons));
        }

        var uniqueButtons = new HashSet<MainScreenButton>();

        foreach (var button in buttons)
        {
            System.ArgumentNullException.ThrowIfNull(button);

            if (!uniqueButtons.Add(button))
            {
                throw new System.ArgumentException(
                    "Main screen motion cannot bind the same button twice.",
                    nameof(buttons));
            }
        }

        if (_ringShader == null)
        {
            _ringShader = GD.Load<Shader>(RingShaderPath);

            if (_ringShader == null)
            {
                GD.PushError($"MainScreenMotionController: 找不到光环Shader，路径: {RingShaderPath}");
            }
        }

        // Each button gets its own ShaderMaterial instance so SetDisplayClipBounds can set
        // parameters on every button's material.
        var displayClipShader = GD.Load<Shader>(
            "res://gameplay/screens/main/motion/shaders/button_display_clip.gdshader"
        );

        foreach (var button in buttons)
        {
            button.Material = new ShaderMaterial
            {
                Shader = displayClipShader
            };

            _buttons.Add(button);
            _restPositions.Add(button, button.Position);
            button.PivotOffset = button.Size / 2;

            // The per-button closures are stored in _subscriptions so _ExitTree can unsubscribe
            // the exact delegates that were attached.
            void HandleInteraction() => HandleInteractionChanged(button);

            void HandleDown() => HandleButtonDown(button);

            void HandleUp() => HandleButtonUp(button);

            _subscriptions.Add(
                button,
                new ButtonSubscriptions(
                    HandleInteraction,
                    HandleDown,
                    HandleUp));

            // Mouse and focus enter/exit share one handler, which recomputes this button's scale
            // and every button's ring state.
            button.MouseEntered += HandleInteraction;
            button.MouseExited += HandleInteraction;
            button.FocusEntered += HandleInteraction;
            button.FocusExited += HandleInteraction;
            button.ButtonDown += HandleDown;
            button.ButtonUp += HandleUp;

            var ring = CreateHoverRing(button);
            _hoverRings.Add(button, ring);
        }

        ApplyFinalState();
    }

    /// <summary>
    /// The ring is a child of the button, copying its normal texture and size, with a centered
    /// pivot so scale tweens pulse around the middle. MouseFilter Ignore keeps it from taking input
    /// meant for the button. Intensity starts at 0, so the ring stays invisible until a ring state
    /// raises it.
    /// </summary>
    private TextureRect CreateHoverRing(MainScreenButton button)
    {
        var ring = new TextureRect
        {
            Texture = button.TextureNormal,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Size = button.Size,
            PivotOffset = button.Size / 2,
            Position = Vector2.Zero,
        };

        if (_ringShader != null)
        {
            var mat = new ShaderMaterial { Shader = _ringShader };
            mat.SetShaderParameter("intensity", 0f);
            ring.Material = mat;
        }
        else
        {
            ring.Visible = false;
        }

        button.AddChild(ring);
        return ring;
    }

    /// <summary>
    /// Packs the rectangle as (left, top, right, bottom), e.g. position (10, 20) with size (300,
    /// 400) gives (10, 20, 310, 420), and pushes it to each button and ring material. The cast
    /// relies on the materials Bind installed.
    /// </summary>
    public void SetDisplayClipBounds(Rect2 bounds)
    {
        var parameter = new Vector4(
            bounds.Position.X,
            bounds.Position.Y,
            bounds.End.X,
            bounds.End.Y
        );

        foreach (var button in _buttons)
        {
            var material = (ShaderMaterial)button.Material;
            material.SetShaderParameter("display_clip_bounds", parameter);

            if (_hoverRings[button].Material is ShaderMaterial ringMat)
            {
                ringMat.SetShaderParameter("display_clip_bounds", parameter);
            }
        }
    }

    /// <summary>
    /// Always resets to the resting look first; with ReducedMotion on it stops there and nothing
    /// plays.
    /// </summary>
    public void PlayEnter()
    {
        EnsureBound();
        CancelActiveTweens();
        _pressedButtons.Clear();
        ApplyFinalState();

        if (ReducedMotion)
        {
            return;
        }

        GetNodeOrNull<AnimationPlayer>("TitleLayer/Title/AnimationPlayer")
            ?.Play("title_idle");

        // Buttons move to the offset before the tween is built so the first frame already shows
        // them displaced.
        foreach (var button in _buttons)
        {
            button.Position = _restPositions[button] + EnterOffset;
        }

        // Parallel mode runs every button's tween at once, and SetDelay produces the stagger.
        var tween = CreateTween().SetParallel();
        _enterTween = tween;

        for (var index = 0; index < _buttons.Count; index++)
        {
            var button = _buttons[index];
            tween.TweenProperty(
                     button,
                     PositionProperty,
                     _restPositions[button],
                     EnterDurationSeconds)
                 .SetDelay(index * EnterStaggerSeconds)
                 .SetTrans(Tween.TransitionType.Cubic)
                 .SetEase(Tween.EaseType.Out);
        }

        // Clears the field only while it still points at this tween, so an older tween finishing
        // cannot drop a newer one.
        tween.Finished += () =>
        {
            if (_enterTween == tween)
            {
                _enterTween = null;
            }
        };
    }

    public void Cancel()
    {
        CancelActiveTweens();
        _pressedButtons.Clear();
        ApplyFinalState();
    }

    /// <summary>
    /// Tweens are killed before the tables are cleared, because the tables hold the only references
    /// used to reach them. Buttons already freed are skipped when unsubscribing.
    /// </summary>
    public override void _ExitTree()
    {
        CancelActiveTweens();
        _pressedButtons.Clear();

        foreach (var button in _buttons)
        {
            if (!GodotObject.IsInstanceValid(button) ||
                !_subscriptions.TryGetValue(button, out var subscriptions))
            {
                continue;
            }

            button.MouseEntered -= subscriptions.InteractionChanged;
            button.MouseExited -= subscriptions.InteractionChanged;
            button.FocusEntered -= subscriptions.InteractionChanged;
            button.FocusExited -= subscriptions.InteractionChanged;
            button.ButtonDown -= subscriptions.ButtonDown;
            button.ButtonUp -= subscriptions.ButtonUp;
        }

        _buttons.Clear();
        _restPositions.Clear();
        _subscriptions.Clear();
        _hoverRings.Clear();
        _ringStates.Clear();
    }

    private void HandleButtonDown(MainScreenButton button)
    {
        _pressedButtons.Add(button);
        AnimateFeedback(button);
    }

    private void HandleButtonUp(MainScreenButton button)
    {
        _pressedButtons.Remove(button);
        AnimateFeedback(button);
    }

    /// <summary>
    /// Scale follows only this button, but rings are recomputed for all buttons, because hovering
    /// one button hides another button's focus ring.
    /// </summary>
    private void HandleInteractionChanged(MainScreenButton button)
    {
        AnimateFeedback(button);
        RefreshAllRingStates();
    }

    /// <summary>
    /// Hover wins over focus, and a hover on any button suppresses all focus rings; e.g. with A
    /// focused and B hovered, A goes to None and B to Hover.
    /// </summary>
    private void RefreshAllRingStates()
    {
        var anyHovered = IsAnyButtonHovered();

        foreach (var button in _buttons)
        {
            var desired = button.IsHovered()
                ? RingVisualState.Hover
                : button.HasFocus() && !anyHovered
                    ? RingVisualState.Focus
                    : RingVisualState.None;

            // A missing entry reads as None, the enum default.
            _ringStates.TryGetValue(button, out var prev);

            if (prev != desired)
            {
                _ringStates[button] = desired;

                switch (desired)
                {
                    case RingVisualState.Hover:
                        EnterHoverRing(button);
                        break;
                    case RingVisualState.Focus:
                        EnterFocusRing(button);
                        break;
                    default:
                        ExitRing(button);
                        break;
                }

                // Resets the button tint whenever a ring enters Hover or Focus and the ring shader
                // is loaded.
                if (desired != RingVisualState.None && _ringShader != null && _hoverRings.ContainsKey(button))
                {
                    button.SelfModulate = Colors.White;
                }
            }
        }
    }

    private bool IsAnyButtonHovered()
    {
        foreach (var button in _buttons)
        {
            if (button.IsHovered())
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Kills the button's previous feedback tween first so two tweens never drive its scale at
    /// once. In reduced mode the scale snaps to 1, not to the resolved target.
    /// </summary>
    private void AnimateFeedback(MainScreenButton button)
    {
        if (_feedbackTweens.Remove(button, out var activeTween))
        {
            activeTween.Kill();
        }

        var targetScale = ResolveTargetScale(button);

        if (ReducedMotion)
        {
            button.Scale = Vector2.One;
            return;
        }

        var tween = CreateTween();
        _feedbackTweens[button] = tween;
        tween.TweenProperty(
                 button,
                 ScaleProperty,
                 targetScale,
                 FeedbackDurationSeconds)
             .SetTrans(Tween.TransitionType.Cubic)
             .SetEase(Tween.EaseType.Out);

        // Removes the entry only while it is still this tween, since a later AnimateFeedback call
        // may have replaced it.
        tween.Finished += () =>
        {
            if (_feedbackTweens.TryGetValue(button, out var currentTween) &&
                currentTween == tween)
            {
                _feedbackTweens.Remove(button);
            }
        };
    }

    /// <summary>
    /// Sets the ring to RingIntensity and loops a shrink from RingStartScale to 1 without end
    /// (SetLoops(0) means infinite in Godot). Each new hover starts a fresh loop.
    /// </summary>
    private void EnterHoverRing(MainScreenButton button)
    {
        if (ReducedMotion ||
            _ringShader == null ||
            !_hoverRings.TryGetValue(button, out var ring))
        {
            return;
        }

        if (_ringTweens.Remove(button, out var existing))
        {
            existing.Kill();
        }

        var material = (ShaderMaterial)ring.Material;
        material.SetShaderParameter("intensity", RingIntensity);

        var tween = CreateTween();
        _ringTweens[button] = tween;

        tween.SetLoops(0);
        tween.TweenProperty(ring, ScaleProperty, Vector2.One, RingLoopDuration)
             .SetTrans(Tween.TransitionType.Sine)
             .SetEase(Tween.EaseType.InOut)
             .From(new Vector2(RingStartScale, RingStartScale));
    }

    /// <summary>
    /// Fades intensity up to FocusRingIntensity over 0.15 s at scale 1, then hands off to the
    /// breathing chain, starting with the dim step.
    /// </summary>
    private void EnterFocusRing(MainScreenButton button)
    {
        if (ReducedMotion ||
            _ringShader == null ||
            !_hoverRings.TryGetValue(button, out var ring))
        {
            return;
        }

        if (_ringTweens.Remove(button, out var existing))
        {
            existing.Kill();
        }

        ring.Scale = Vector2.One;

        var material = (ShaderMaterial)ring.Material;

        var tween = CreateTween();
        _ringTweens[button] = tween;

        tween.TweenProperty(material, "shader_parameter/intensity", FocusRingIntensity, FocusFadeDurationSeconds)
             .SetTrans(Tween.TransitionType.Sine)
             .SetEase(Tween.EaseType.Out);

        tween.Finished += () => PlayFocusBreathStep(button, ring, material, true);
    }

    /// <summary>
    /// Each step tweens intensity and scale together toward one end and, when finished, schedules
    /// the opposite step; with the defaults it alternates between 1.6 at scale 1 and 0.56 at scale
    /// 0.94. The chain stops once the button is freed, loses focus or is hovered. Each step records
    /// its tween in _ringTweens, so ExitRing and CancelActiveTweens can kill the current step.
    /// </summary>
    private void PlayFocusBreathStep(MainScreenButton button, TextureRect ring, ShaderMaterial material, bool toDim)
    {
        if (!GodotObject.IsInstanceValid(button) ||
            !button.HasFocus() ||
            button.IsHovered())
        {
            return;
        }

        var targetIntensity = toDim ? FocusRingIntensity * FocusBreatheDim : FocusRingIntensity;
        var targetScale = toDim ? FocusBreatheScaleDim : 1.0f;

        var tween = CreateTween();
        _ringTweens[button] = tween;
        tween.SetParallel(true);

        tween.TweenProperty(material, "shader_parameter/intensity", targetIntensity, FocusBreatheDurationSeconds)
             .SetTrans(Tween.TransitionType.Sine)
             .SetEase(Tween.EaseType.InOut);

        tween.TweenProperty(ring, ScaleProperty, new Vector2(targetScale, targetScale), FocusBreatheDurationSeconds)
             .SetTrans(Tween.TransitionType.Sine)
             .SetEase(Tween.EaseType.InOut);

        tween.Finished += () =>
        {
            PlayFocusBreathStep(button, ring, material, !toDim);
        };
    }

    /// <summary>
    /// Kills any ring tween and returns the ring to its invisible rest: intensity 0, scale 1.
    /// </summary>
    private void ExitRing(MainScreenButton button)
    {
        if (!_hoverRings.TryGetValue(button, out var ring))
        {
            return;
        }

        if (_ringTweens.Remove(button, out var tween))
        {
            tween.Kill();
        }

        if (ring.Material is ShaderMaterial mat)
        {
            mat.SetShaderParameter("intensity", 0f);
        }

        ring.Scale = Vector2.One;
    }

    /// <summary>
    /// Pressed wins over hover and focus, so a held button shrinks to PressedScale even under the
    /// cursor; a button neither hovered nor focused returns to 1.
    /// </summary>
    private Vector2 ResolveTargetScale(MainScreenButton button)
    {
        if (_pressedButtons.Contains(button))
        {
            return PressedScale;
        }

        if (!button.IsHovered() && !button.HasFocus())
        {
            return Vector2.One;
        }

        return HoverScale;
    }

    /// <summary>
    /// Only kills tweens; the ring state table is reset separately by ApplyFinalState.
    /// </summary>
    private void CancelActiveTweens()
    {
        _enterTween?.Kill();
        _enterTween = null;

        foreach (var feedback in _feedbackTweens.Values)
        {
            feedback.Kill();
        }
        _feedbackTweens.Clear();

        foreach (var ring in _ringTweens.Values)
        {
            ring.Kill();
        }
        _ringTweens.Clear();
    }

    /// <summary>
    /// Stops the title animation and resets the title, buttons and rings to rest, with the title
    /// shader's motion_enabled flag following ReducedMotion. Every ring state becomes None so the
    /// next interaction starts rings afresh.
    /// </summary>
    private void ApplyFinalState()
    {
        GetNodeOrNull<AnimationPlayer>("TitleLayer/Title/AnimationPlayer")?.Stop();

        var title = GetNodeOrNull<Label>("TitleLayer/Title");

        if (title != null)
        {
            title.Scale = Vector2.One;
            title.Modulate = Colors.White;

            if (title.Material is ShaderMaterial mat)
            {
                mat.SetShaderParameter("motion_enabled", !ReducedMotion);
            }
        }

        foreach (var button in _buttons)
        {
            button.Position = _restPositions[button];
            button.Scale = Vector2.One;

            if (_hoverRings.TryGetValue(button, out var ring))
            {
                ring.Scale = Vector2.One;

                if (ring.Material is ShaderMaterial mat)
                {
                    mat.SetShaderParameter("intensity", 0f);
                }
            }

            _ringStates[button] = RingVisualState.None;
            button.SelfModulate = Colors.White;
        }
    }

    private void EnsureBound()
    {
        if (_buttons.Count == 0)
        {
            throw new System.InvalidOperationException(
                "Main screen motion must bind its buttons before playback.");
        }
    }

    /// <summary>
    /// The three delegates Bind attached to one button, kept for unsubscribing.
    /// </summary>
    private sealed record ButtonSubscriptions(
        System.Action InteractionChanged,
        System.Action ButtonDown,
        System.Action ButtonUp);
}
