/*
 * Animates switching between screen states: a new state cancels any running motion, then
 * cross-fades a temporary copy of the old background, and either scales and fades buttons and the
 * dialog in or fades copies of their old images out, depending on the flags and the previous
 * state. Every tween, temporary copy and animated control is tracked so Cancel can kill them and
 * leave controls at full scale and opacity. Cancel runs on each new transition and when the node
 * leaves the tree.
 */
using Godot;
using System.Collections.Generic;

namespace MisaDex.Gameplay.Screens.Common.Motion;

public partial class PanelTransitionMotion : Node
{
	private readonly List<Tween> _tweens = [];
	private readonly List<Control> _copies = [];
	private readonly List<Control> _animated = [];
	private Texture2D? _lastBackground;
	private int? _lastState;
	public void TransitionTo(int state, TextureRect background, IReadOnlyList<BaseButton> buttons,
		bool ringVisible, TextureRect? dialog = null, bool exportVisible = false)
	{
		// Repeating the current state returns before Cancel, so animations already running keep
		// going.
		if (_lastState == state) return;
		var previousState = _lastState;
		Cancel();
		// The texture is recorded after cancelling, so the next transition compares against the
		// background shown now.
		_lastState = state; var previousBackground = _lastBackground; _lastBackground = background.Texture;
		// The first call only records state, so the initial display is never animated.
		if (previousState == null) return;
		if (previousBackground != null && previousBackground != background.Texture)
			FadeCopy(background, previousBackground, background.GetParent(), .22);
		for (int index = 0; index < buttons.Count; index++) {
			var button = buttons[index];
			// Buttons start 0.05 s apart; the button at index 3 starts after 0.15 s.
			if (ringVisible) EnterControl(button, .7f, index * .05);
			else if (previousState == 1 && button is TextureButton icon) FadeCopy(
				button, icon.TextureNormal, background.GetParent(), .11);
		}
		if (dialog != null) {
			if (exportVisible) EnterControl(dialog, .85f, 0);
			else if (previousState == 2) FadeCopy(dialog, dialog.Texture, dialog.GetParent(), .11);
		}
	}
	private void EnterControl(Control control, float scale, double delay) {
		// Centring the pivot makes the 0.7 or 0.85 starting scale grow from the middle.
		control.PivotOffset = control.Size / 2; control.Scale = Vector2.One * scale;
		control.Modulate = new(control.Modulate, 0); _animated.Add(control);
		var tween = CreateTween().SetParallel(true);
		tween.TweenProperty(control, "modulate:a", 1f, .22).SetDelay(delay)
			.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		tween.TweenProperty(control, "scale", Vector2.One, .22).SetDelay(delay)
			.SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out); _tweens.Add(tween);
	}
	private void FadeCopy(Control source, Texture2D? texture, Node parent, double duration) {
		if (texture == null) return;
		var copy = new TextureRect { Texture = texture, Size = source.Size,
			MouseFilter = Control.MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			Modulate = source.Modulate };
		parent.AddChild(copy); copy.GlobalPosition = source.GlobalPosition;
		// A copy of the TextureRect named Background is placed right above it; other copies stay
		// last among the parent's children.
		if (source is TextureRect && source.Name == "Background")
			parent.MoveChild(copy, source.GetIndex() + 1);
		_copies.Add(copy);
		var tween = CreateTween(); tween.TweenProperty(copy, "modulate:a", 0f, duration)
			.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
		// A finished fade frees its own copy; a fade killed by Cancel leaves the copy for Cancel
		// to free.
		tween.Finished += () => { _copies.Remove(copy); copy.QueueFree(); }; _tweens.Add(tween);
	}
	public void Cancel() {
		foreach (var tween in _tweens) tween.Kill(); _tweens.Clear();
		foreach (var copy in _copies) if (GodotObject.IsInstanceValid(copy)) {
			copy.Hide(); copy.QueueFree(); } _copies.Clear();
		foreach (var control in _animated) if (GodotObject.IsInstanceValid(control)) {
			control.Scale = Vector2.One; control.Modulate = new(control.Modulate, 1); } _animated.Clear();
	}
	public override void _ExitTree() => Cancel();
}
