using Godot;
using System.Collections.Generic;

namespace MisaDex.Gameplay.Screens.Common.Motion;

/// <summary>
/// Types the information paper's labels in, one after another. Cancel shows every label in full.
/// </summary>
public partial class PaperTextRevealMotion : Node
{
	private const double LabelSeconds = .28;
	private const double StaggerSeconds = .06;
	private readonly List<Label> _labels = [];
	private Tween? _tween;

	public bool IsPlaying => _tween?.IsValid() ?? false;

	public void Play(params Label[] labels)
	{
		// A new reveal first finishes the previous one, so no label is left half typed.
		Cancel();
		if (labels.Length == 0 || !IsInsideTree()) return;
		_labels.AddRange(labels);
		_tween = CreateTween().SetParallel(true);
		for (var index = 0; index < labels.Length; index++)
		{
			labels[index].VisibleRatio = 0f;
			// With the defaults the seventh label starts at 0.36 s and the reveal ends at 0.64 s.
			_tween.TweenProperty(labels[index], "visible_ratio", 1f, LabelSeconds).SetDelay(index * StaggerSeconds)
				.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		}
		_tween.Finished += () => _labels.Clear();
	}

	public void Cancel()
	{
		_tween?.Kill();
		_tween = null;
		foreach (var label in _labels)
		{
			if (GodotObject.IsInstanceValid(label)) label.VisibleRatio = 1f;
		}
		_labels.Clear();
	}

	public override void _ExitTree() => Cancel();
}
