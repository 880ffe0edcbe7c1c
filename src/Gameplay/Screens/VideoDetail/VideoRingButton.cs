/*
 * A circular texture button that raises ActionRequested with its exported Action and draws an
 * animated ring over itself. The ring is a child TextureRect that reuses the normal texture and a
 * shared shader. Its "intensity" parameter and its scale are driven by tweens. Setup is deferred
 * from _EnterTree. After that, hover, focus, visibility and the suppression flag all go through
 * HandleInteractionChanged, which picks a looping hover pulse, a focus fade followed by breathing,
 * or off. Only one tween is held in _ringTween, and each state change kills it before starting
 * another.
 */
using MisaDex.Gameplay.Screens.Common;
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

/// <summary>
/// 视频详情页右侧功能按钮：圆形宣传图 + 主页面相同的光环 Shader 行为。
/// 光环 Shader 复用主页面的 CollapsingRing.gdshader，TextureRect 副本使用相同纹理的 alpha 轮廓——圆环与圆形按钮视觉贴合。
/// </summary>
public partial class VideoRingButton : AssetTextureButtonBase
{
    /// <summary>
    /// Each hover pulse starts at this scale and shrinks to 1 over RingLoopDuration seconds.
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
    /// Multiplies FocusRingIntensity at the dim end of a breath; with the defaults that gives 1.6 ×
    /// 0.35 = 0.56.
    /// </summary>
    [Export]
    public float FocusBreatheDim = 0.35f;

    [Export]
    public float FocusBreatheScaleDim = 0.94f;

    [Export]
    public double FocusBreatheDurationSeconds = 1.1;

    private const string RingShaderPath =
        "res://gameplay/screens/main/motion/shaders/CollapsingRing.gdshader";

    private const double FocusFadeDurationSeconds = 0.15;

    /// <summary>
    /// Static, so the shader is loaded once for all buttons, while each ring still gets its own
    /// ShaderMaterial and therefore its own intensity.
    /// </summary>
    private static Shader? _sharedRingShader;
    private TextureRect? _ring;
    private Tween? _ringTween;

    [Export]
    public VideoRingAction Action { get; set; }

    public event System.Action<VideoRingAction>? ActionRequested;

    private bool _focusVisualSuppressed;

    public void SetFocusVisualSuppressed(bool suppressed)
    {
        // Skips re-evaluating the ring state when the flag is unchanged.
        if (_focusVisualSuppressed == suppressed)
        {
            return;
        }

        _focusVisualSuppressed = suppressed;
        HandleInteractionChanged();
    }

    /// <summary>
    /// 初始化阶段：从 normal 纹理生成 1bit alpha mask，
    /// 透明区域不可点选，让点击命中区严格跟随圆形轮廓而非按钮整块矩形。
    /// </summary>
    protected override void PrepareTextures(ref Texture2D? normal, ref Texture2D? active)
    {
        if (normal is null)
        {
            return;
        }

        // The click mask is built from the normal texture's alpha, so clicks on transparent pixels
        // miss the button.
        var mask = new Bitmap();
        mask.CreateFromImageAlpha(normal.GetImage());
        TextureClickMask = mask;
    }

    /// <summary>
    /// 按钮激活时由基类调用，此处派发动作枚举给宿主。
    /// </summary>
    protected override void OnActivated()
    {
        ActionRequested?.Invoke(Action);
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        CallDeferred(nameof(SetupRingMotion));
    }

    private void SetupRingMotion()
    {
        // A non-null _ring means setup already ran; CleanupRingMotion nulls it, so re-entering the
        // tree builds a fresh ring.
        if (!IsInsideTree() || _ring is not null)
        {
            return;
        }

        // ??= leaves the field null after a failed load, so the load is retried on the next setup.
        _sharedRingShader ??= GD.Load<Shader>(RingShaderPath);
        if (_sharedRingShader is null)
        {
            GD.PushError("VideoRingButton: 找不到光环Shader，路径: " + RingShaderPath);
        }

        if (_sharedRingShader is null || TextureNormal is null)
        {
            return;
        }

        // Centring the pivot makes scale tweens shrink toward the middle of the circle.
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
            Position = Vector2.Zero,
        };

        var ringMaterial = new ShaderMaterial { Shader = _sharedRingShader };
        // The ring starts at intensity 0 and stays invisible until an interaction turns it on.
        ringMaterial.SetShaderParameter("intensity", 0.0f);
        _ring.Material = ringMaterial;
        AddChild(_ring);

        MouseEntered += HandleInteractionChanged;
        MouseExited += HandleInteractionChanged;
        FocusEntered += HandleInteractionChanged;
        FocusExited += HandleInteractionChanged;
    }

    private void HandleInteractionChanged()
    {
        if (_ring is null)
        {
            return;
        }

        // Priority order: hidden or disabled turns the ring off, hover beats focus, and focus
        // counts only when not suppressed.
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
        // Safe to dereference because HandleInteractionChanged returns early while _ring is null.
        var ringMaterial = (ShaderMaterial)_ring!.Material!;
        ringMaterial.SetShaderParameter("intensity", RingIntensity);

        _ringTween = CreateTween();
        // SetLoops() with no count repeats forever until the tween is killed.
        _ringTween.SetLoops();
        _ringTween.TweenProperty(_ring, "scale", Vector2.One, RingLoopDuration)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut)
            .From(new Vector2(RingStartScale, RingStartScale));
    }

    private void EnterFocusRing()
    {
        _ringTween?.Kill();
        // Resets scale in case a hover pulse was cut off mid-shrink.
        _ring!.Scale = Vector2.One;
        var ringMaterial = (ShaderMaterial)_ring.Material!;
        _ringTween = CreateTween();
        _ringTween.TweenProperty(ringMaterial,
                "shader_parameter/intensity",
                FocusRingIntensity,
                FocusFadeDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.Out);
        // After the 0.15 s fade-in, breathing begins toward the dim end.
        _ringTween.Finished += () => PlayFocusBreathStep(ringMaterial, toDim: true);
    }

    private void PlayFocusBreathStep(ShaderMaterial material, bool toDim)
    {
        // The step runs from a Finished callback, so the current state is rechecked and the chain
        // stops once hover, blur, suppression, hiding or disabling has taken over.
        if (!GodotObject.IsInstanceValid(this) ||
            !IsInsideTree() ||
            !IsVisibleInTree() ||
            Disabled ||
            !HasFocus() ||
            IsHovered() ||
            _focusVisualSuppressed)
        {
            return;
        }

        // With the defaults, a dim step goes to intensity 0.56 and scale 0.94 over 1.1 s, and the
        // next step returns to 1.6 and 1.0.
        float targetIntensity = toDim
            ? FocusRingIntensity * FocusBreatheDim
            : FocusRingIntensity;
        float targetScale = toDim ? FocusBreatheScaleDim : 1.0f;

        _ringTween = CreateTween();
        // Parallel mode animates intensity and scale together, so Finished fires once both are
        // done.
        _ringTween.SetParallel();
        _ringTween.TweenProperty(material,
                "shader_parameter/intensity",
                targetIntensity,
                FocusBreatheDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        _ringTween.TweenProperty(_ring,
                "scale",
                new Vector2(targetScale, targetScale),
                FocusBreatheDurationSeconds)
            .SetTrans(Tween.TransitionType.Sine)
            .SetEase(Tween.EaseType.InOut);
        // Each step schedules the next one with the opposite direction, alternating dim and
        // bright.
        _ringTween.Finished += () => PlayFocusBreathStep(material, toDim: !toDim);
    }

    private void UpdateRingSize()
    {
        PivotOffset = Size / 2f;
        if (_ring is not null)
        {
            _ring.Size = Size;
            _ring.PivotOffset = Size / 2f;
        }
    }

    private void CleanupRingMotion()
    {
        // Killing the tween first keeps breath callbacks from restarting after teardown.
        ExitRing();

        MouseEntered -= HandleInteractionChanged;
        MouseExited -= HandleInteractionChanged;
        FocusEntered -= HandleInteractionChanged;
        FocusExited -= HandleInteractionChanged;
        Resized -= UpdateRingSize;
        VisibilityChanged -= HandleInteractionChanged;
        TreeExiting -= CleanupRingMotion;

        // Clearing the field lets a later SetupRingMotion rebuild the ring.
        _ring?.QueueFree();
        _ring = null;
    }

    private void ExitRing()
    {
        _ringTween?.Kill();
        // Rest state is intensity 0 and scale 1.
        if (_ring?.Material is ShaderMaterial ringMaterial)
        {
            ringMaterial.SetShaderParameter("intensity", 0f);
        }

        if (_ring is not null)
        {
            _ring.Scale = Vector2.One;
        }
    }
}
