/*
 * Shows a VdeChaosController's status text and a five-bar meter. It refreshes on the controller's
 * score and phase events and, while active, every frame as SmoothedQuality eases toward
 * SignalQuality. Refresh does nothing until Bind supplies a controller. The overlay is visible
 * only while it is active and the bound controller reports IsTuning.
 */
using System;
using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>
/// The tuning overlay: the controller's status line and five signal bars, one per fifth of the
/// alignment score. SmoothedQuality eases toward the fine signal quality (the audio follows both).
/// </summary>
public partial class VdeTuningFeedback : Control
{
    public const int BarCount = 5;
    private readonly ColorRect[] _bars = new ColorRect[BarCount];
    private Label? _status;
    private VdeChaosController? _controller;
    private bool _active;

    /// <summary>
    /// AlignmentScore times five, truncated and clamped to 0..5; e.g. 0.59 gives 2 bars and 1.0
    /// gives all 5.
    /// </summary>
    public int SignalBars { get; private set; }
    public float SmoothedQuality { get; private set; }

    public override void _Ready()
    {
        _status = new Label { Name = "Status", AnchorRight = 1, OffsetBottom = 48, MouseFilter = MouseFilterEnum.Ignore };
        _status.AddThemeFontSizeOverride("font_size", 22);
        AddChild(_status);
        for (var index = 0; index < BarCount; index++)
        {
            _bars[index] = new ColorRect { Name = $"Bar{index + 1}", Position = new Vector2(index * 40, 62),
                Size = new Vector2(30, 40), MouseFilter = MouseFilterEnum.Ignore };
            AddChild(_bars[index]);
        }
        SetProcess(_active);
        Refresh();
    }

    public void Bind(VdeChaosController controller)
    {
        ArgumentNullException.ThrowIfNull(controller);
        // Detaching the previous controller stops a rebound overlay from still reacting to its
        // events.
        if (_controller is not null) { _controller.ScoreChanged -= OnScore; _controller.PhaseChanged -= OnPhase; }
        _controller = controller;
        controller.ScoreChanged += OnScore;
        controller.PhaseChanged += OnPhase;
        // Easing starts from the new controller's quality, not from a value left by the old one.
        SmoothedQuality = controller.SignalQuality;
        Refresh();
    }

    public void SetActive(bool active)
    {
        _active = active;
        Visible = active && _controller is { IsTuning: true };
        SetProcess(active);
    }

    public override void _Process(double delta)
    {
        if (_controller is null) return;
        // Frame-rate independent easing: about 39% of the way per 0.05 s.
        SmoothedQuality = Mathf.Lerp(SmoothedQuality, _controller.SignalQuality, 1f - Mathf.Exp(-10f * (float)delta));
        Refresh();
    }

    public override void _ExitTree()
    {
        if (_controller is not null) { _controller.ScoreChanged -= OnScore; _controller.PhaseChanged -= OnPhase; }
        _controller = null;
    }

    private void OnScore(float score) => Refresh();
    /// <summary>
    /// IsTuning may change with the phase, so visibility is rechecked with the current active flag.
    /// </summary>
    private void OnPhase(VdeChaosPhase phase) => SetActive(_active);

    private void Refresh()
    {
        if (_controller is null) return;
        SignalBars = Math.Clamp((int)(_controller.AlignmentScore * BarCount), 0, BarCount);
        // SignalBars is still set when Bind runs before _Ready has built the label and bars.
        if (_status is null) return;
        _status.Text = _controller.StatusText;
        for (var index = 0; index < BarCount; index++)
            _bars[index].Color = index < SignalBars ? new Color(0.45f, 0.9f, 1f) : new Color(1f, 1f, 1f, 0.15f);
    }
}
