/*
 * A filter button for the history screen: activating it raises FilterRequested with its Filter,
 * and SetSelected tints it. After it enters the tree, it defers building a child TextureRect that
 * copies its normal texture and draws through a shared ring shader. From then on, every hover,
 * focus and visibility change runs through HandleInteractionChanged, and resizes keep the ring
 * matched to the button. Hover plays a looping shrink pulse, keyboard focus fades in and then
 * breathes between two levels, and any other state resets the ring. Leaving the tree unhooks these
 * handlers and frees the ring.
 */
using System;
using Godot;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Gameplay.Screens.History;

public partial class HistoryFilterButton : AssetTextureButtonBase
{
    private const string RingShaderPath = "res://gameplay/screens/main/motion/shaders/CollapsingRing.gdshader";

    private static readonly Color SelectedTint = new(0.55f, 1f, 1f, 1f);

    [Export] public HistoryRecordFilter Filter { get; set; } = HistoryRecordFilter.All;
    public bool IsSelected { get; private set; }
    [Export] public float RingStartScale = 1.25f;
    [Export] public float RingLoopDuration = 1f;
    [Export] public float RingIntensity = 1.2f;

    [Export] public float FocusRingIntensity = 1.6f;
    [Export] public float FocusBreatheDim = 0.35f;
    [Export] public float FocusBreatheScaleDim = 0.94f;
    [Export] public double FocusBreatheDurationSeconds = 1.1;

    private const double FocusFadeDurationSeconds = 0.15;

    /// <summary>
    /// Loaded once for all instances; each ring still gets its own ShaderMaterial, so one button's
    /// intensity never affects another's.
    /// </summary>
    private static Shader? _sharedRingShader;

    private TextureRect? _ring;
    private Tween? _ringTween;
    /// <summary>
    /// When true, focus alone no longer lights the ring, but hover still does.
    /// </summary>
    private bool _focusVisualSuppressed;

    public event Action<HistoryRecordFilter>? FilterRequested;

    public void SetFocusVisualSuppressed(bool suppressed)
    {
        // Re-evaluating only on a real change avoids restarting a running tween for nothing.
        if (_focusVisualSuppressed == suppressed) return;
        
        _focusVisualSuppressed = suppressed;
        HandleInteractionChanged();
    }

    protected override void PrepareTextures(ref Texture2D? normal, ref Texture2D? active)
    {
        if (normal == null) return;
        Bitmap bitmap = new Bitmap();
        // The click mask is built from the normal texture's alpha, so clicks on transparent pixels
        // are not accepted; the active texture is left untouched.
        bitmap.CreateFromImageAlpha(normal.GetImage());
        TextureClickMask = bitmap;
    }

    public void SetSelected(bool selected)
    {
        IsSelected = selected;
        Modulate = selected ? SelectedTint : Colors.White;
    }

    protected override void OnActivated()
    {
        FilterRequested?.Invoke(Filter);
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // On re-entry after CleanupRingMotion, _ring is null again, so the deferred setup rebuilds
        // the ring; the guard below stops a second ring from being built.
        CallDeferred(nameof(SetupRingMotion));
    }

    private void SetupRingMotion()
    {
        if (!IsInsideTree() || _ring != null) return;

        if (_sharedRingShader == null)
        {
            _sharedRingShader = GD.Load<Shader>(RingShaderPath);
            if (_sharedRingShader == null)
            {
                GD.PushError($"HistoryFilterButton: 找不到光环Shader，路径: {RingShaderPath}");
            }
        }

        // Without a shader or normal texture no ring is built, and HandleInteractionChanged then
        // always returns early.
        if (_sharedRingShader == null || TextureNormal == null) return;

        // A centred pivot makes the scale tweens grow and shrink around the middle.
        PivotOffset = Size / 2f;
        Resized += UpdateRingSize;
        VisibilityChanged += HandleInteractionChanged;
        TreeExiting += CleanupRingMotion;

        _ring = new TextureRect
        {
            Texture = TextureNormal,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Size = Size,
            PivotOffset = Size / 2f,
            Position = Vector2.Zero
        };

        var mat = new ShaderMaterial { Shader = _sharedRingShader };
        // The ring starts at zero intensity until an interaction state turns it on.
        mat.SetShaderParameter("intensity", 0.0f);
        _ring.Material = mat;

        AddChild(_ring);

        MouseEntered += HandleInteractionChanged;
        MouseExited += HandleInteractionChanged;
        FocusEntered += HandleInteractionChanged;
        FocusExited += HandleInteractionChanged;
    }

    private void HandleInteractionChanged()
    {
        if (_ring == null) return;

        // The order of checks sets priority: hidden or disabled beats hover, and hover beats
        // focus.
        if (!IsVisibleInTree() || Disabled)
        {
            ExitRing();
            return;
        }

        if (IsHovered())
        {
            EnterHoverRing();
            return;
        }

        if (HasFocus() && !_focusVisualSuppressed)
        {
            EnterFocusRing();
            return;
        }

        ExitRing();
    }

    private void EnterHoverRing()
    {
        _ringTween?.Kill();

        var mat = (ShaderMaterial)_ring!.Material;
        mat.SetShaderParameter("intensity", RingIntensity);

        _ringTween = CreateTween();
        // With no count, SetLoops repeats forever; each loop snaps to RingStartScale and eases to
        // 1, for example from 1.25 to 1 over 1 second with the defaults.
        _ringTween.SetLoops();

        _ringTween.TweenProperty(_ring!, "scale", Vector2.One, RingLoopDuration)
                  .SetTrans(Tween.TransitionType.Sine)
                  .SetEase(Tween.EaseType.InOut)
                  .From(new Vector2(RingStartScale, RingStartScale));
    }

    // 选中光环先快速达到目标亮度，此后形成两级亮度往复呼吸。
    private void EnterFocusRing()
    {
        _ringTween?.Kill();

        _ring!.Scale = Vector2.One;
        var material = (ShaderMaterial)_ring.Material;
        _ringTween = CreateTween();
        _ringTween.TweenProperty(material, "shader_parameter/intensity", FocusRingIntensity, FocusFadeDurationSeconds)
                  .SetTrans(Tween.TransitionType.Sine)
                  .SetEase(Tween.EaseType.Out);
        // Once the fade-in finishes, the breath chain starts by heading toward the dim level.
        _ringTween.Finished += () => PlayFocusBreathStep(material, toDim: true);
    }

    private void PlayFocusBreathStep(ShaderMaterial material, bool toDim)
    {
        // The chain continues only through Finished callbacks, so each step re-checks the state;
        // returning here ends the breathing without needing a Kill.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || !IsVisibleInTree() || Disabled
            || !HasFocus() || IsHovered() || _focusVisualSuppressed)
        {
            return;
        }

        // With the defaults, a dim step goes to intensity 1.6 × 0.35 = 0.56 and scale 0.94, and a
        // bright step returns to 1.6 and 1.0, each over 1.1 seconds.
        float intensity = toDim ? FocusRingIntensity * FocusBreatheDim : FocusRingIntensity;
        float scale = toDim ? FocusBreatheScaleDim : 1f;

        _ringTween = CreateTween();
        // Parallel mode makes intensity and scale move together instead of one after the other.
        _ringTween.SetParallel();
        _ringTween.TweenProperty(material, "shader_parameter/intensity", intensity, FocusBreatheDurationSeconds)
                  .SetTrans(Tween.TransitionType.Sine)
                  .SetEase(Tween.EaseType.InOut);
        _ringTween.TweenProperty(_ring, "scale", new Vector2(scale, scale), FocusBreatheDurationSeconds)
                  .SetTrans(Tween.TransitionType.Sine)
                  .SetEase(Tween.EaseType.InOut);
        _ringTween.Finished += () => PlayFocusBreathStep(material, !toDim);
    }

    private void UpdateRingSize()
    {
        PivotOffset = Size / 2f;
        if (_ring != null)
        {
            _ring.Size = Size;
            _ring.PivotOffset = Size / 2f;
        }
    }

    private void CleanupRingMotion()
    {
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

    private void ExitRing()
    {
        // Killing the tween also stops its Finished callback from firing, which breaks the focus
        // breath chain.
        _ringTween?.Kill();

        if (_ring?.Material is ShaderMaterial mat)
        {
            mat.SetShaderParameter("intensity", 0.0f);
        }

        if (_ring != null)
        {
            _ring.Scale = Vector2.One;
        }
    }
}
