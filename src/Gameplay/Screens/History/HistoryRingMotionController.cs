/*
 * Slides each card on one of three rings from an offset angle to its layout angle. One tween is
 * kept per ring index, so replaying a ring cancels that ring's running motion first.
 */
using Godot;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Gameplay.Screens.History;

internal sealed class HistoryRingMotionController
{
    private readonly Tween?[] _tweens = new Tween?[3];

    public void Play(Control owner, int ring, Control[] cards, int direction)
    {
        Cancel(ring);
        var tween = owner.CreateTween().SetParallel().SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        _tweens[ring] = tween;
        for (var i = 0; i < cards.Length; i++)
        {
            var card = cards[i];
            var target = SignalCardRingLayout.Angle(ring, i, cards.Length);
            // The start offset grows with the ring index (8°, 10°, 16°) and its sign follows
            // direction; for example, ring 2 with direction 1 starts 16° short of its target.
            var start = target - Mathf.DegToRad(direction * (ring == 0 ? 8 : (ring == 1 ? 10 : 16)));
            card.Position = SignalCardRingLayout.Position(ring, start);
            // The tween animates the angle, not the position, so each card moves along the ring's
            // arc over 0.18 seconds.
            tween.TweenMethod(Callable.From<float>(angle => card.Position = SignalCardRingLayout.Position(ring, angle)), start, target, 0.18);
        }
    }

    public void Cancel(int ring)
    {
        _tweens[ring]?.Kill();
        _tweens[ring] = null;
    }

    public void Cancel()
    {
        for (var i = 0; i < _tweens.Length; i++)
        {
            Cancel(i);
        }
    }
}
