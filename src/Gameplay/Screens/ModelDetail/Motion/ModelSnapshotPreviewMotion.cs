using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail.Motion;

/// <summary>
/// The captured-prop preview: fades and rises in, holds, then fades out and hides. Not a node, so
/// its tween belongs to the preview.
/// </summary>
public sealed class ModelSnapshotPreviewMotion
{
    private Tween? _tween;
    private Control? _preview;
    private Vector2 _rest;

    public void Play(Control preview)
    {
        Cancel();
        _preview = preview;
        _rest = preview.Position;
        preview.Modulate = new Color(1, 1, 1, 0);
        preview.Position = _rest + new Vector2(0, 24);
        _tween = preview.CreateTween();
        _tween.SetParallel();
        _tween.TweenProperty(preview, "modulate:a", 1f, 0.2);
        _tween.TweenProperty(preview, "position", _rest, 0.2);
        _tween.Chain().TweenProperty(preview, "modulate:a", 0f, 0.35).SetDelay(2.2);
        _tween.Chain().TweenCallback(Callable.From(preview.Hide));
    }

    /// <summary>Stops the motion and leaves the preview at rest, fully opaque.</summary>
    public void Cancel()
    {
        _tween?.Kill();
        _tween = null;
        if (_preview is not null && GodotObject.IsInstanceValid(_preview))
        {
            _preview.Position = _rest;
            _preview.Modulate = Colors.White;
        }
        _preview = null;
    }
}
