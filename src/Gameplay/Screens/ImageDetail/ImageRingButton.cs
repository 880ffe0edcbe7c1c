/*
 * Texture button that raises ActionRequested with its ImageRingAction when activated, and that
 * accepts clicks only on the opaque pixels of its normal texture. It also lays a copy of that
 * texture over itself, drawn with a shared ring shader. While hovered, the ring loops a collapse
 * from RingStartScale down to 1. While focused and not suppressed, it fades in and then breathes
 * between bright and dim. When hidden, disabled or idle, the ring is reset. The single _ringTween
 * field holds the running animation, and every state change kills it first. Handlers added in
 * SetupRingMotion are removed again in CleanupRingMotion when the node leaves the tree.
 */
using System;
using MisaDex.Gameplay.Screens.Common;
using Godot;

namespace MisaDex.Gameplay.Screens.ImageDetail;

public partial class ImageRingButton : AssetTextureButtonBase {
    private const string RingShaderPath = "res://gameplay/screens/main/motion/shaders/CollapsingRing.gdshader";
    private const double FocusFadeDurationSeconds = 0.15;

    /// <summary>
    /// Shared by all instances. Because of ??=, it is loaded on first setup and loaded again by
    /// later instances if the load returned null.
    /// </summary>
    private static Shader? _sharedRingShader;

    [Export] public float RingStartScale = 1.25f;
    [Export] public float RingLoopDuration = 1.000f;
    [Export] public float RingIntensity = 1.2f;
    [Export] public float FocusRingIntensity = 1.6f;
    /// <summary>
    /// Multiplies FocusRingIntensity on dim steps: with the defaults, 1.6 × 0.35 = 0.56.
    /// </summary>
    [Export] public float FocusBreatheDim = 0.35f;
    [Export] public float FocusBreatheScaleDim = 0.94f;
    [Export] public double FocusBreatheDurationSeconds = 1.1;

    [Export] public ImageRingAction Action { get; set; }

    public event Action<ImageRingAction>? ActionRequested;

    private TextureRect? _ring;
    private Tween? _ringTween;
    /// <summary>
    /// When true, focus alone shows no ring; hover still does.
    /// </summary>
    private bool _focusVisualSuppressed;

    public void SetFocusVisualSuppressed(bool suppressed) {
        // Returning on an unchanged value avoids restarting a running animation.
        if (_focusVisualSuppressed == suppressed) return;
        _focusVisualSuppressed = suppressed;
        HandleInteractionChanged();
    }

    protected override void PrepareTextures(ref Texture2D? normal, ref Texture2D? active) {
        if (normal == null) return;

        var bitmap = new Bitmap();
        // The bitmap is built from the image's alpha, so transparent areas of the button ignore
        // clicks.
        bitmap.CreateFromImageAlpha(normal.GetImage());

        TextureClickMask = bitmap;
    }

    protected override void OnActivated() {
        ActionRequested?.Invoke(Action);
    }

    public override void _EnterTree() {
        base._EnterTree();
        // Deferred to the next idle step; the guards in SetupRingMotion cover the node having left
        // the tree or already owning a ring by then.
        CallDeferred(nameof(SetupRingMotion));
    }

    private void SetupRingMotion() {
        // CleanupRingMotion sets _ring to null, so re-entering the tree builds a fresh ring, and
        // this guard prevents double subscriptions.
        if (!IsInsideTree() || _ring != null) return;

        _sharedRingShader ??= GD.Load<Shader>(RingShaderPath);
        if (_sharedRingShader == null) {
            GD.PushError("ImageRingButton: 找不到光环Shader，路径: " + RingShaderPath);
        }
        // Without a shader or texture there is no ring and no interaction handlers, so the button
        // stays plain.
        if (_sharedRingShader == null || TextureNormal == null) return;

        PivotOffset = Size / 2;
        Resized += UpdateRingSize;
        VisibilityChanged += HandleInteractionChanged;
        TreeExiting += CleanupRingMotion;

        // The overlay ignores the mouse so clicks still reach the button underneath.
        _ring = new TextureRect {
            Texture = TextureNormal,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Size = Size,
            PivotOffset = Size / 2,
            Position = Vector2.Zero
        };

        var ringMaterial = new ShaderMaterial { Shader = _sharedRingShader };
        // Intensity 0 keeps the ring invisible until an interaction.
        ringMaterial.SetShaderParameter("intensity", 0f);
        _ring.Material = ringMaterial;

        AddChild(_ring);

        MouseEntered += HandleInteractionChanged;
        MouseExited += HandleInteractionChanged;
        FocusEntered += HandleInteractionChanged;
        FocusExited += HandleInteractionChanged;
    }

    /// <summary>
    /// Priority order: hidden or disabled, then hover, then focus, then idle.
    /// </summary>
    private void HandleInteractionChanged() {
        if (_ring == null) return;

        // 隐藏/禁用时仅清除光环
        if (!IsVisibleInTree() || Disabled) {
            ExitRing();
            return;
        }

        if (IsHovered()) {
            EnterHoverRing();
        } else if (HasFocus() && !_focusVisualSuppressed) {
            EnterFocusRing();
        } else {
            ExitRing();
        }
    }

    private void EnterHoverRing() {
        _ringTween?.Kill();

        var mat = (ShaderMaterial)_ring!.Material;
        mat.SetShaderParameter("intensity", RingIntensity);

        _ringTween = CreateTween();
        // With no count, SetLoops repeats forever; each loop restarts at 1.25 and shrinks to 1
        // over 1 s.
        _ringTween.SetLoops();
        _ringTween.TweenProperty(_ring, "scale", Vector2.One, RingLoopDuration)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut)
            .From(new Vector2(RingStartScale, RingStartScale));
    }

    private void EnterFocusRing() {
        _ringTween?.Kill();

        // Clears any scale left over from the hover loop.
        _ring!.Scale = Vector2.One;

        var mat = (ShaderMaterial)_ring.Material;

        _ringTween = CreateTween();

        _ringTween
            .TweenProperty(mat, "shader_parameter/intensity", FocusRingIntensity, FocusFadeDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);

        // After the 0.15 s fade-in, breathing starts with a dim step.
        _ringTween.Finished += () => PlayFocusBreathStep(mat, true);
    }

    private void PlayFocusBreathStep(ShaderMaterial material, bool toDim) {
        // Ends the chain once focus-only conditions stop holding; HandleInteractionChanged
        // restarts animations on later changes.
        if (!GodotObject.IsInstanceValid(this) ||
            !IsInsideTree() || !IsVisibleInTree() || Disabled ||
            !HasFocus() || IsHovered()) {
            return;
        }

        float targetIntensity = toDim
            ? FocusRingIntensity * FocusBreatheDim
            : FocusRingIntensity;

        float targetScale = toDim ? FocusBreatheScaleDim : 1f;

        _ringTween = CreateTween();
        // Parallel tracks make intensity and scale move and finish together.
        _ringTween.SetParallel(true);

        _ringTween
            .TweenProperty(material, "shader_parameter/intensity", targetIntensity, FocusBreatheDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);

        _ringTween
            .TweenProperty(_ring!, "scale",
                new Vector2(targetScale, targetScale), FocusBreatheDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);

        // Alternates between dim (0.56, scale 0.94) and bright (1.6, scale 1), 1.1 s per step by
        // default.
        _ringTween.Finished += () => PlayFocusBreathStep(material, !toDim);
    }

    private void UpdateRingSize() {
        PivotOffset = Size / 2;
        if (_ring != null) {
            _ring.Size = Size;
            _ring.PivotOffset = Size / 2;
        }
    }

    /// <summary>
    /// Also unsubscribes itself, so a later _EnterTree can set everything up again.
    /// </summary>
    private void CleanupRingMotion() {
        ExitRing();
        MouseEntered -= HandleInteractionChanged;
        MouseExited -= HandleInteractionChanged;
        FocusEntered -= HandleInteractionChanged;
        FocusExited -= HandleInteractionChanged;
        Resized -= UpdateRingSize;
        VisibilityChanged -= HandleInteractionChanged;
        TreeExiting -= CleanupRingMotion;
        _ring?.QueueFree();
        _ring = null;
    }

    /// <summary>
    /// Returns the ring to its idle state: invisible at scale 1.
    /// </summary>
    private void ExitRing() {
        _ringTween?.Kill();
        if (_ring?.Material is ShaderMaterial mat) {
            mat.SetShaderParameter("intensity", 0f);
        }
        if (_ring != null) {
            _ring.Scale = Vector2.One;
        }
    }
}
