/*
 * Draws three circular usage gauges for the quota, token and data-status slots, and places the
 * text labels that sit inside them. ApplySummary stores a summary and restarts the animation clock
 * when the status effect changes. It then refreshes label text, colour and the provider logo, and
 * queues a redraw. _Draw paints rings in fixed design coordinates and maps each one onto the
 * geometry set by ConfigureLayout through a per-slot transform. _Process advances the clock only
 * while an effect is active and the control is visible. The logo texture is rebuilt only when its
 * asset entry changes, and it is disposed when the entry changes or the control leaves the tree.
 */
using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.AiUsage;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

public partial class AiUsageIndicatorLayer : Control
{
    /// <summary>
    /// One full cosine cycle of the error breathing, so intensity is back at its peak every 1.6
    /// seconds.
    /// </summary>
    private const double ErrorBreathingPeriodSeconds = 1.6;
    /// <summary>
    /// Each 1.8-second cycle holds two 0.32-second pulses starting at 0 and 0.42 seconds, which
    /// leaves it quiet from 0.74 seconds to the end.
    /// </summary>
    private const double PermissionPulsePeriodSeconds = 1.8;
    private const double PermissionPulseDurationSeconds = 0.32;
    private const double PermissionPulseSecondStartSeconds = 0.42;
    /// <summary>
    /// The longest side of the logo is resized to 80 pixels but drawn at 40 units (34 in compact),
    /// so the texture holds twice the drawn resolution.
    /// </summary>
    private const int ProviderLogoTextureSize = 80;
    private const float ProviderLogoSize = 40f;

    /// <summary>
    /// Design-space geometry: drawing always uses these values, and SetSlotDrawTransform maps them
    /// onto the configured layout.
    /// </summary>
    private static readonly Vector2[] Centers =
    [
        new Vector2(275, 318),
        new Vector2(236, 461),
        new Vector2(234, 599),
    ];

    private static readonly float[] Radii = [49, 49, 48];
    private const float RingWidth = 7;
    /// <summary>
    /// In the y-down space Godot draws in, this angle is twelve o'clock, and growing angles sweep
    /// clockwise.
    /// </summary>
    private const float StartAngle = -Mathf.Pi / 2f;
    private const float CounterSweep = Mathf.Tau * 0.16f;

    /// <summary>
    /// Set back to zero only when the effect changes; it feeds GetEffectIntensity.
    /// </summary>
    private AiUsageIndicatorEffect _activeEffect;
    private double _effectElapsed;
    private ImageTexture? _providerLogo;
    /// <summary>
    /// Compared by reference in UpdateProviderLogo so an unchanged entry keeps the existing
    /// texture.
    /// </summary>
    private AssetManifestEntry? _providerLogoAsset;
    /// <summary>
    /// These start out as the shared design arrays; ConfigureLayout replaces them with copies.
    /// </summary>
    private Vector2[] _layoutCenters = Centers;
    private float[] _layoutRadii = Radii;
    private AiUsageReceiverSummary _summary = AiUsageReceiverSummary.Offline;
    /// <summary>
    /// These stay null until _Ready, and ApplySummary and ConfigureLayout skip label work while
    /// they are null.
    /// </summary>
    private Label[]? _labels;
    private Label[]? _values;
    private Label[]? _metrics;

    [Export]
    public bool CompactLayout { get; set; }

    public override void _Ready()
    {
        // The layer only displays, so it lets mouse input pass to the controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        VisibilityChanged += UpdateAnimationProcessing;
        _labels =
        [
            GetNode<Label>("Slot1Label"),
            GetNode<Label>("Slot2Label"),
            GetNode<Label>("Slot3Label"),
        ];
        _values =
        [
            GetNode<Label>("Slot1Value"),
            GetNode<Label>("Slot2Value"),
            GetNode<Label>("Slot3Value"),
        ];
        // Metric nodes are looked up only in compact layout, so a non-compact scene does not need
        // them.
        if (CompactLayout)
        {
            _metrics =
            [
                GetNode<Label>("Slot1Metric"),
                GetNode<Label>("Slot2Metric"),
                GetNode<Label>("Slot3Metric"),
            ];
        }
        // Applies any summary stored before the labels existed.
        ApplySummary(_summary);
    }

    public override void _ExitTree()
    {
        VisibilityChanged -= UpdateAnimationProcessing;
        _providerLogo?.Dispose();
        _providerLogo = null;
        // The entry is cleared so that entering the tree again reloads the disposed texture
        // instead of matching the old entry; _Ready runs again then and subscribes anew.
        _providerLogoAsset = null;
        RequestReady();
    }

    public override void _Process(double delta)
    {
        // Processing also turns itself off here if it was still on after the effect ended or the
        // control was hidden.
        if (_activeEffect == AiUsageIndicatorEffect.None || !IsVisibleInTree())
        {
            UpdateAnimationProcessing();
            return;
        }
        // Time adds up only while processing, so hidden periods do not advance the animation.
        _effectElapsed += delta;
        QueueRedraw();
    }

    public void ApplySummary(AiUsageReceiverSummary summary)
    {
        _summary = summary ?? AiUsageReceiverSummary.Offline;
        AiUsageIndicatorEffect nextEffect = _summary.DataStatus.Effect;
        // A repeated summary with the same effect leaves the clock running, so the animation does
        // not restart.
        if (nextEffect != _activeEffect)
        {
            _activeEffect = nextEffect;
            _effectElapsed = 0;
        }
        UpdateAnimationProcessing();
        if (_labels is not null)
        {
            // This must run before the loop, which reads _providerLogo to choose between the logo
            // and fallback text.
            UpdateProviderLogo();
            AiUsageIndicatorSlot[] slots = GetSlots();
            for (int i = 0; i < slots.Length; i++)
            {
                bool usesLogo = UsesProviderLogo(i, slots[i]);
                _labels[i]!.Text = GetVisibleLabelText(i, slots[i]);
                // If the logo slot has no loaded texture, the value label shows one of two fixed
                // names, picked by comparing the provider id with one literal.
                _values![i]!.Text = usesLogo && _providerLogo is null
                    ? slots[i].ProviderId == "claude" ? "CLAUDE" : "CODEX"
                    : GetVisibleValueText(i, slots[i]);
                // The value label hides only when the logo texture is actually drawn in its place.
                _values[i]!.Visible = !usesLogo || _providerLogo is null;
                if (CompactLayout)
                {
                    _metrics![i]!.Text = string.Empty;
                    _metrics[i]!.Visible = false;
                    // Compact placement is redone on each summary because the logo choice and the
                    // text width depend on the slot.
                    LayoutCompactSlot(i);
                }
                _values[i]!.Modulate = ValueColor(i, slots[i]);
                if (i == 2)
                {
                    _labels[i]!.AddThemeColorOverride("font_color", ToneColor(slots[i].Tone));
                }
            }
        }
        QueueRedraw();
    }

    /// <summary>
    /// Exactly three centers and three radii are required, and both arrays are copied. Before
    /// _Ready only the drawn rings follow the new geometry; non-compact labels keep their scene
    /// positions until a later call.
    /// </summary>
    public void ConfigureLayout(Vector2[] centers, float[] radii)
    {
        if (centers.Length != 3 || radii.Length != 3)
        {
            throw new ArgumentException("Three indicator slots are required.");
        }
        _layoutCenters = [.. centers];
        _layoutRadii = [.. radii];
        if (_labels is not null)
        {
            for (int i = 0; i < 3; i++)
            {
                if (CompactLayout)
                {
                    LayoutCompactSlot(i);
                    continue;
                }
                // Scale is relative to the design radius: a radius of 98 on slot 0 (design 49)
                // gives 2, a value font of 50 and a label font of 24.
                float scale = radii[i] / Radii[i];
                _labels[i]!.Position = centers[i] + new Vector2(-52f, i == 2 ? -37f : -34f) * scale;
                _labels[i]!.Size = new Vector2(104f, i == 2 ? 22f : 20f) * scale;
                _labels[i]!.AddThemeFontSizeOverride("font_size", Math.Max(
                    7,
                    (int)Math.Round((i == 2 ? 14 : 12) * scale)));
                _labels[i]!.AddThemeConstantOverride("outline_size", 1);
                _values![i]!.Position = centers[i] + new Vector2(-56f, -14f) * scale;
                _values[i]!.Size = new Vector2(112f, 43f) * scale;
                _values[i]!.AddThemeFontSizeOverride("font_size", Math.Max(
                    10,
                    (int)Math.Round(25 * scale)));
                _values[i]!.AddThemeConstantOverride("outline_size", 1);
            }
        }
        QueueRedraw();
    }

    /// <summary>
    /// Compact sizes are scaled against a radius of 25, so radius 25 gives scale 1 and fonts of 8
    /// and 14. A logo slot gets fixed boxes. Other slots stack the label above the value, centred
    /// vertically. At scale 2 the heights are at least 24 and 40, and the stack top sits 32 above
    /// the center.
    /// </summary>
    private void LayoutCompactSlot(int index)
    {
        float scale = _layoutRadii[index] / 25f;
        Vector2 center = _layoutCenters[index];
        if (UsesProviderLogo(index, GetSlots()[index]))
        {
            _labels![index]!.Position = center + new Vector2(-22f, -19f) * scale;
            _labels[index]!.Size = new Vector2(44f, 12f) * scale;
            _labels[index]!.AddThemeFontSizeOverride("font_size", Math.Max(1, (int)Math.Round(8 * scale)));
            _values![index]!.Position = center + new Vector2(-22f, -5f) * scale;
            _values[index]!.Size = new Vector2(44f, 20f) * scale;
            FitCompactValue(index);
            return;
        }
        Label[] lines = [_labels![index]!, _values![index]!];
        float[] widths = [44f, 44f];
        float[] heights = [12f, 20f];
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i].AddThemeFontSizeOverride(
                "font_size",
                Math.Max(1, (int)Math.Round((i == 1 ? 14 : 8) * scale)));
            lines[i].AddThemeConstantOverride("outline_size", Math.Max(1, (int)Math.Round(scale)));
        }
        // Fitting comes before the height pass so GetCombinedMinimumSize measures the final font
        // size.
        FitCompactValue(index);
        float totalHeight = 0f;
        for (int i = 0; i < lines.Length; i++)
        {
            heights[i] = Mathf.Ceil(Math.Max(
                heights[i] * scale,
                lines[i].GetCombinedMinimumSize().Y));
            totalHeight += heights[i];
        }
        // Positions are rounded to whole pixels to keep text crisp.
        float nextY = Mathf.Round(center.Y - totalHeight * 0.5f);
        for (int i = 0; i < lines.Length; i++)
        {
            float width = Mathf.Round(widths[i] * scale);
            lines[i].Position = new Vector2(Mathf.Round(center.X - width * 0.5f), nextY);
            lines[i].Size = new Vector2(width, heights[i]);
            nextY += heights[i];
        }
    }

    /// <summary>
    /// Steps the font down one point from 14·scale until the text fits in 42·scale, two units
    /// inside the 44-wide box. It stops at 10·scale even if the text is still too wide; at scale 1
    /// it tries 14 down to 10.
    /// </summary>
    private void FitCompactValue(int index)
    {
        Label value = _values![index]!;
        float scale = _layoutRadii[index] / 25f;
        Font font = value.GetThemeFont("font");
        int fontSize = Math.Max(1, (int)Math.Round(14 * scale));
        int minimum = Math.Max(1, (int)Math.Round(10 * scale));
        while (fontSize > minimum && font.GetStringSize(
            value.Text,
            HorizontalAlignment.Left,
            -1,
            fontSize).X > 42f * scale)
        {
            fontSize--;
        }
        value.AddThemeFontSizeOverride("font_size", fontSize);
    }

    /// <summary>
    /// Maps any design point p to layoutCenter + (p − Centers[index])·scale, so the design center
    /// lands on the layout center and lengths scale with the radius ratio.
    /// </summary>
    private void SetSlotDrawTransform(int index)
    {
        float scale = _layoutRadii[index] / Radii[index];
        DrawSetTransform(_layoutCenters[index] - Centers[index] * scale, 0f, Vector2.One * scale);
    }

    public override void _Draw()
    {
        AiUsageIndicatorSlot[] slots = GetSlots();
        for (int i = 0; i < slots.Length; i++)
        {
            SetSlotDrawTransform(i);
            DrawSlot(i, slots[i]);
        }
        // Uses the same test as slot 2's labels, so the logo appears exactly where the value label
        // is hidden or emptied.
        if (UsesProviderLogo(2, _summary.DataStatus))
        {
            SetSlotDrawTransform(2);
            DrawProviderLogo();
        }
        // Resetting the transform keeps later drawing on this canvas item untransformed.
        DrawSetTransform(Vector2.Zero);
    }

    /// <summary>
    /// Draws a dark disc, an inner hairline and a faint full track, then at most one highlighted
    /// arc. A slot with a progress value (slot 0 or any provider slot) sweeps from the top by the
    /// percent: 25 runs from twelve to three o'clock. Other provider slots get a full ring. Slot 1
    /// gets a short arc centred at the top unless its value is "--". Slot 2 gets a full ring at the
    /// animated intensity.
    /// </summary>
    private void DrawSlot(int index, AiUsageIndicatorSlot slot)
    {
        Vector2 center = Centers[index];
        float radius = Radii[index];

        DrawCircle(center, radius - 10f, new Color(0.010f, 0.015f, 0.020f, 0.62f));
        DrawArc(center, radius - 10f, 0f, Mathf.Tau, 96, new Color(1f, 1f, 1f, 0.07f), 1.25f, true);
        DrawArc(center, radius, 0f, Mathf.Tau, 96, new Color(1f, 1f, 1f, 0.16f), RingWidth, true);
        Color toneColor = ToneColor(slot.Tone);
        if ((index == 0 || slot.ProviderId is not null) &&
            slot.ProgressPercent is decimal progress)
        {
            // Percent values are clamped, so 150 gives a full sweep and negative values give zero.
            float ratio = (float)Math.Clamp(progress / 100m, 0m, 1m);
            // Zero progress would be an empty range that DrawRoundedArc skips, so a full ring is
            // drawn instead.
            if (ratio <= 0f)
            {
                DrawEmphasizedArc(center, radius, 0f, Mathf.Tau, toneColor);
            }
            else
            {
                DrawEmphasizedArc(
                    center,
                    radius,
                    StartAngle,
                    StartAngle + Mathf.Tau * ratio,
                    toneColor);
            }
        }
        else if (slot.ProviderId is not null)
        {
            DrawEmphasizedArc(center, radius, 0f, Mathf.Tau, toneColor);
        }
        else if (index == 1 && slot.Value != "--")
        {
            DrawEmphasizedArc(center, radius, -Mathf.Pi * 0.66f, -Mathf.Pi * 0.34f, toneColor);
        }
        else if (index == 2)
        {
            DrawEmphasizedArc(
                center,
                radius,
                0f,
                Mathf.Tau,
                toneColor,
                GetEffectIntensity(_activeEffect, _effectElapsed));
        }
    }

    private static Color ToneColor(AiUsageIndicatorTone tone) => tone switch
    {
        AiUsageIndicatorTone.Info => new Color("4be7ff"),
        AiUsageIndicatorTone.Success => new Color("00e68c"),
        AiUsageIndicatorTone.Warning => new Color("ffc226"),
        AiUsageIndicatorTone.Danger => new Color("ff4f42"),
        AiUsageIndicatorTone.ActionRequired => new Color("b58cff"),
        _ => new Color("78838a"),
    };

    /// <summary>
    /// The "--" placeholder is greyed in every slot; slot 2 otherwise takes its tone colour and the
    /// others a light colour.
    /// </summary>
    private static Color ValueColor(int index, AiUsageIndicatorSlot slot)
    {
        if (slot.Value == "--")
        {
            return new Color("78838a");
        }
        return index == 2 ? ToneColor(slot.Tone) : new Color("e8f0f2");
    }

    /// <summary>
    /// A wide 11-unit glow at 12% alpha sits under a 7-unit core, and intensity scales the alpha of
    /// both.
    /// </summary>
    private void DrawEmphasizedArc(
        Vector2 center,
        float radius,
        float from,
        float to,
        Color color,
        float intensity = 1f)
    {
        float clampedIntensity = Mathf.Clamp(intensity, 0f, 1f);
        DrawRoundedArc(center, radius, from, to, new Color(color, 0.12f * clampedIntensity), 11f);
        DrawRoundedArc(center, radius, from, to, color with { A = color.A * clampedIntensity }, 7f);
    }

    private void DrawRoundedArc(
        Vector2 center,
        float radius,
        float from,
        float to,
        Color color,
        float width)
    {
        // An empty or reversed range draws nothing.
        if (to <= from)
        {
            return;
        }
        DrawArc(center, radius, from, to, 96, color, width, true);
        // A full ring has no ends, so it gets no caps; the 0.001 tolerance absorbs float error in
        // Tau.
        if (to - from >= Mathf.Tau - 0.001f)
        {
            return;
        }
        // Circles at both ends, one half the stroke width across, round off a partial arc.
        float capRadius = width * 0.5f;
        DrawCircle(PointOnCircle(center, radius, from), capRadius, color);
        DrawCircle(PointOnCircle(center, radius, to), capRadius, color);
    }

    private static Vector2 PointOnCircle(Vector2 center, float radius, float angle) =>
        center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

    private void UpdateAnimationProcessing()
    {
        SetProcess(_activeEffect != AiUsageIndicatorEffect.None && IsVisibleInTree());
    }

    /// <summary>
    /// The logo is centred 7 units below the slot 2 design center and is drawn under the slot
    /// transform, so it scales with the layout.
    /// </summary>
    private void DrawProviderLogo()
    {
        if (_providerLogo is null)
        {
            return;
        }
        float logoSize = CompactLayout ? 34f : ProviderLogoSize;
        Vector2 offset = Centers[2] + new Vector2(0f, 7f) - new Vector2(logoSize * 0.5f, logoSize * 0.5f);
        DrawTextureRect(
            _providerLogo,
            new Rect2(offset, new Vector2(logoSize, logoSize)),
            false);
    }

    /// <summary>
    /// Chooses the asset for slot 2. A missing registry entry counts as no logo. When the entry
    /// reference changes, the old texture is disposed and the new one is rebuilt at reduced size.
    /// The entry is recorded before loading, so after a failed load the text fallback stays until
    /// the entry changes.
    /// </summary>
    private void UpdateProviderLogo()
    {
        AssetManifestEntry? nextAsset = null;
        string? assetKey = GetProviderLogoAssetKey(_summary.DataStatus.ProviderId);
        if (UsesProviderLogo(2, _summary.DataStatus) && assetKey is not null)
        {
            try
            {
                nextAsset = AssetRegistry.Instance.GetRequiredAsset(assetKey);
            }
            catch (InvalidOperationException)
            {
                nextAsset = null;
            }
        }
        if (ReferenceEquals(nextAsset, _providerLogoAsset))
        {
            return;
        }

        _providerLogo?.Dispose();
        _providerLogo = null;
        _providerLogoAsset = nextAsset;
        if (nextAsset is null)
        {
            return;
        }

        try
        {
            Texture2D source = AssetRegistry.Instance.Load<Texture2D>(assetKey!);
            using Image image = source.GetImage();
            // A 200×100 source gives a scale of 0.4 and is resized to 80×40.
            float scale = ProviderLogoTextureSize / (float)Math.Max(
                image.GetWidth(),
                image.GetHeight());
            image.Resize(
                Math.Max(1, (int)Math.Round(image.GetWidth() * scale)),
                Math.Max(1, (int)Math.Round(image.GetHeight() * scale)),
                Image.Interpolation.Lanczos);
            image.GenerateMipmaps();
            _providerLogo = ImageTexture.CreateFromImage(image);
        }
        catch (Exception exception)
        {
            // A failed load leaves _providerLogo null, and ApplySummary then shows the text
            // fallback.
            GD.PushWarning($"Unable to load {assetKey}: {exception.Message}");
        }
    }

    /// <summary>
    /// A null id shares the key of one named provider; unrecognised ids get no key and therefore no
    /// logo.
    /// </summary>
    internal static string? GetProviderLogoAssetKey(string? providerId) => providerId switch
    {
        null or "codex" => "ui.receiver.ai_provider.openai.logo",
        "claude" => "ui.receiver.ai_provider.claude.logo",
        _ => null,
    };

    internal static bool UsesProviderLogo(
        int index,
        AiUsageIndicatorSlot slot) =>
        index == 2 && (slot.IsStatus || slot.ProviderId is null);

    /// <summary>
    /// On the logo slot the status value moves into the label line above the logo, and the value
    /// label goes blank.
    /// </summary>
    internal static string GetVisibleLabelText(int index, AiUsageIndicatorSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        return UsesProviderLogo(index, slot) ? slot.Value : slot.Label;
    }

    internal static string GetVisibleValueText(int index, AiUsageIndicatorSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        return UsesProviderLogo(index, slot) ? string.Empty : slot.Value;
    }

    /// <summary>
    /// Effects without an animation draw at full intensity.
    /// </summary>
    internal static float GetEffectIntensity(
        AiUsageIndicatorEffect effect,
        double elapsedSeconds) => effect switch
    {
        AiUsageIndicatorEffect.ErrorBreathing => ErrorBreathingIntensity(elapsedSeconds),
        AiUsageIndicatorEffect.PermissionPulse => PermissionPulseIntensity(elapsedSeconds),
        _ => 1f,
    };

    /// <summary>
    /// Starts at 1.0 and bottoms out at 0.55 halfway through: at 0.8 seconds the cosine is −1.
    /// </summary>
    private static float ErrorBreathingIntensity(double elapsedSeconds)
    {
        double wave = elapsedSeconds / ErrorBreathingPeriodSeconds * Mathf.Tau;
        return 0.55f + 0.45f * (float)((Math.Cos(wave) + 1d) * 0.5d);
    }

    /// <summary>
    /// The baseline is 0.52. At 0.16 seconds the first pulse is halfway through, its sine is 1 and
    /// the result is 1.0; at 1.0 second both pulses are zero and the result is 0.52.
    /// </summary>
    private static float PermissionPulseIntensity(double elapsedSeconds)
    {
        double cycle = elapsedSeconds % PermissionPulsePeriodSeconds;
        float firstPulse = PulseEnvelope(cycle, 0d);
        float secondPulse = PulseEnvelope(cycle, PermissionPulseSecondStartSeconds);
        return 0.52f + 0.48f * Math.Max(firstPulse, secondPulse);
    }

    /// <summary>
    /// A half sine wave across the pulse duration, zero before and after it.
    /// </summary>
    private static float PulseEnvelope(double cycle, double start)
    {
        double phase = cycle - start;
        if (phase < 0d || phase > PermissionPulseDurationSeconds)
        {
            return 0f;
        }

        return (float)Math.Sin(phase / PermissionPulseDurationSeconds * Math.PI);
    }
    internal static (Vector2 Center, float Radius) GetSlotGeometry(int index)
    {
        // The unsigned cast rejects negative indexes and indexes past the end in a single
        // comparison; the returned values are design geometry, not the configured layout.
        if ((uint)index >= (uint)Centers.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
        return (Centers[index], Radii[index]);
    }

    /// <summary>
    /// The order must match the indexes used by Centers, the label arrays and the slot-specific
    /// cases.
    /// </summary>
    private AiUsageIndicatorSlot[] GetSlots() => [
        _summary.RemainingQuota,
        _summary.TodayTokens,
        _summary.DataStatus,
    ];
}
