using System;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason.Motion;

/// <summary>
/// The entrance of a newly unlocked reward card: it grows from 82 percent and fades in.
/// </summary>
public sealed class ReasonRewardPreviewMotion
{
    public const double Duration = 0.45;
    private readonly Control _root;
    private Tween? _tween;

    public ReasonRewardPreviewMotion(Control root)
    {
        ArgumentNullException.ThrowIfNull(root);
        _root = root;
    }

    public bool IsPlaying => _tween is not null && _tween.IsRunning();

    public void PlayUnlock()
    {
        Cancel();
        // A tween needs the scene tree; outside it the card simply shows at rest.
        if (!_root.IsInsideTree()) return;
        _root.PivotOffset = _root.Size * 0.5f;
        _root.Scale = Vector2.One * 0.82f;
        _root.Modulate = new Color(_root.Modulate, 0);
        _tween = _root.CreateTween().SetParallel(true);
        _tween.TweenProperty(_root, "scale", Vector2.One, Duration).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        _tween.TweenProperty(_root, "modulate:a", 1f, Duration * 0.6).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }

    /// <summary>Stops the entrance and leaves the card at full size and opacity.</summary>
    public void Cancel()
    {
        if (_tween is null) return;
        _tween.Kill();
        _tween = null;
        if (!GodotObject.IsInstanceValid(_root)) return;
        _root.Scale = Vector2.One;
        _root.Modulate = new Color(_root.Modulate, 1);
    }
}
