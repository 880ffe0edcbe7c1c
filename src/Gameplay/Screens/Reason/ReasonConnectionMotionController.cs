using System.Collections.Generic;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// Animates a link being made or removed: the line grows or fades on the connection layer and both
/// cards give a short pulse. The card dictionary is read when a motion plays, so it may be refilled
/// after Bind.
/// </summary>
public partial class ReasonConnectionMotionController : Node
{
    public const double Duration = 0.28;
    private readonly List<Control> _pulsed = new();
    private ReasonConnectionLayer? _layer;
    private IReadOnlyDictionary<string, ReasonEvidenceCardButton>? _cards;
    private Tween? _tween;

    public void Bind(ReasonConnectionLayer layer, IReadOnlyDictionary<string, ReasonEvidenceCardButton> cards)
    {
        _layer = layer;
        _cards = cards;
    }

    public void PlayConnectionChanged(string first, string second, bool connected)
    {
        Cancel();
        if (_layer is null || _cards is null || !IsInsideTree()) return;
        StoryReasonConnection connection = new(first, second);
        ReasonConnectionLayer layer = _layer;
        _tween = CreateTween().SetParallel(true);
        _tween.TweenMethod(Callable.From<float>(progress => layer.SetAnimatedConnection(connection, progress, connected)), 0f, 1f, Duration)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        foreach (string storyId in new[] { first, second })
        {
            if (!_cards.TryGetValue(storyId, out ReasonEvidenceCardButton? card)) continue;
            _pulsed.Add(card);
            card.Scale = Vector2.One * 1.08f;
            _tween.TweenProperty(card, "scale", Vector2.One, Duration).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        }
        _tween.Finished += Cancel;
    }

    /// <summary>Stops a running motion and leaves the links and cards as the board has them.</summary>
    public void Cancel()
    {
        _tween?.Kill();
        _tween = null;
        if (_layer is not null && IsInstanceValid(_layer)) _layer.SetAnimatedConnection(null, 1f, false);
        foreach (Control card in _pulsed)
            if (IsInstanceValid(card)) card.Scale = Vector2.One;
        _pulsed.Clear();
    }

    public override void _ExitTree() => Cancel();
}
