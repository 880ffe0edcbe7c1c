using System;
using Godot;

namespace MisaDex.Gameplay.Screens.TextDetail.Motion;

/// <summary>
/// The first-contact letter's reveal: the paper fades in, then the opening line and the body are
/// typed out. Cancel finishes the reveal at once; with ReducedMotion the letter just appears.
/// </summary>
public partial class TextLetterMotionController : Node
{
    private const double PaperSeconds = .35;
    private const double OpeningCharactersPerSecond = 40;
    private const double BodyCharactersPerSecond = 90;
    // A long letter is never typed for longer than this; the speed rises instead.
    private const double MaxBodySeconds = 6;

    private Tween? _tween;
    private Control? _paper;
    private Label? _opening;
    private Label? _body;

    public bool ReducedMotion { get; set; }
    public bool IsRevealing => _tween?.IsValid() ?? false;

    public void Play(Control paper, Label opening, Label body)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(opening);
        ArgumentNullException.ThrowIfNull(body);
        Cancel();
        _paper = paper;
        _opening = opening;
        _body = body;
        if (ReducedMotion || !IsInsideTree())
        {
            Cancel();
            return;
        }

        paper.Modulate = new Color(paper.Modulate, 0f);
        opening.VisibleRatio = 0f;
        body.VisibleRatio = 0f;
        // e.g. a 20-character opening takes 0.5 s; a 900-character body takes 6 s rather than 10.
        var openingSeconds = Math.Max(.2, opening.Text.Length / OpeningCharactersPerSecond);
        var bodySeconds = Math.Clamp(body.Text.Length / BodyCharactersPerSecond, .2, MaxBodySeconds);
        _tween = CreateTween();
        _tween.TweenProperty(paper, "modulate:a", 1f, PaperSeconds)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _tween.TweenProperty(opening, "visible_ratio", 1f, openingSeconds);
        _tween.TweenProperty(body, "visible_ratio", 1f, bodySeconds);
        _tween.Finished += () => _tween = null;
    }

    /// <summary>Shows the whole letter and stops the reveal; nothing to do when none played.</summary>
    public void Cancel()
    {
        _tween?.Kill();
        _tween = null;
        if (_paper is not null && GodotObject.IsInstanceValid(_paper)) _paper.Modulate = new Color(_paper.Modulate, 1f);
        if (_opening is not null && GodotObject.IsInstanceValid(_opening)) _opening.VisibleRatio = 1f;
        if (_body is not null && GodotObject.IsInstanceValid(_body)) _body.VisibleRatio = 1f;
    }

    public override void _ExitTree() => Cancel();
}
