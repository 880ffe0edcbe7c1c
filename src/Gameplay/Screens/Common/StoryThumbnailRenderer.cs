/*
 * Builds small thumbnails for story signals and passes them to waiting targets. Image signals are
 * loaded at once. Other signals are queued and rendered one at a time by _Process, which spawns an
 * offscreen 336x118 video player or model viewer, waits for a usable frame, resizes it and caches
 * it by signal id. The cached texture goes to every pending target that still shows that id.
 * ReleaseCurrent tears down the active render, so the next queued signal starts only after it.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.Common;

public partial class StoryThumbnailRenderer : Node
{
	private readonly Dictionary<string, Texture2D> _cache = new(StringComparer.Ordinal);
	private readonly Dictionary<string, List<IStoryThumbnailTarget>> _targets =
		new(StringComparer.Ordinal);
	private readonly HashSet<string> _queued = new(StringComparer.Ordinal);
	private readonly Queue<StorySignalDefinition> _queue = new();
	private StorySignalDefinition? _current;
	private VideoStreamPlayer? _video;
	private StoryModelViewer? _model;
	private double _elapsed;
	private bool _modelRendered;
	private bool _renderSubscribed;

	public void Request(StorySignalDefinition signal, IStoryThumbnailTarget target)
	{
		ArgumentNullException.ThrowIfNull(signal);
		ArgumentNullException.ThrowIfNull(target);
		// Targets that are not live Godot objects are dropped without error.
		if (target is not GodotObject godotObject || !GodotObject.IsInstanceValid(godotObject)) return;
		if (_cache.TryGetValue(signal.Id, out var cached))
		{
			ApplyIfCurrent(signal.Id, target, cached);
			return;
		}
		if (!_targets.TryGetValue(signal.Id, out var pending))
		{
			pending = [];
			_targets.Add(signal.Id, pending);
		}
		// Repeated requests from the same target for one id are stored once.
		if (!pending.Contains(target))
			pending.Add(target);
		if (signal.Kind == StorySignalKind.Image)
		{
			try
			{
				var texture = AssetRegistry.Instance.Load<Texture2D>(signal.AssetKey);
				_cache[signal.Id] = texture;
				ApplyToTargets(signal.Id, texture);
			}
			catch (Exception error) { GD.PushWarning(
				$"Story thumbnail unavailable for {signal.Code}: {error.Message}"); }
			return;
		}
		// Under the headless display, non-image signals are never queued, so their targets stay
		// pending.
		if (DisplayServer.GetName() == "headless") return;
		// Ids are only ever added to _queued, so each id is enqueued at most once for this node's
		// lifetime.
		if (_queued.Add(signal.Id)) _queue.Enqueue(signal);
		SetProcess(true);
	}

	public override void _Process(double delta)
	{
		try
		{
		if (_current == null)
		{
			// When the queue is empty, processing stops until Request turns it back on.
			if (!_queue.TryDequeue(out _current)) { SetProcess(false); return; }
			StartCurrent();
			return;
		}
		_elapsed += delta;
		// A video gets a fixed 0.35 s before its frame is read. A model waits until the post-draw
		// callback sees visible objects, for at most 3 s.
		if ((_model == null ? _elapsed < 0.35 : !_modelRendered))
		{
			if (_model != null && _elapsed > 3.0)
			{
				GD.PushWarning($"Story thumbnail render timed out for {_current.Code}.");
				ReleaseCurrent();
			}
			return;
		}
		Texture2D? frame = _video != null
			? _video.GetVideoTexture()
			: _model!.GetNode<SubViewport>("ViewportContainer/Viewport").GetTexture();
		using var image = frame?.GetImage();
		// An empty frame is retried on each tick until 3 s have passed, then the signal is dropped
		// with no thumbnail.
		if (image == null || image.IsEmpty())
		{
			if (_elapsed > 3.0) ReleaseCurrent();
			return;
		}
		image.Resize(336, 118, Image.Interpolation.Lanczos);
		var thumbnail = ImageTexture.CreateFromImage(image);
		_cache[_current.Id] = thumbnail;
		ApplyToTargets(_current.Id, thumbnail);
		ReleaseCurrent();
		}
		catch (Exception error)
		{
			// Releasing here keeps one failing signal from blocking the rest of the queue.
			GD.PushWarning($"Story thumbnail unavailable for {_current?.Code}: {error.Message}");
			ReleaseCurrent();
		}
	}

	private void StartCurrent()
	{
		_elapsed = 0;
		_modelRendered = false;
		if (_current!.Kind == StorySignalKind.Video)
		{
			_video = new VideoStreamPlayer
			{
				VolumeDb = -80,
				MouseFilter = Control.MouseFilterEnum.Ignore,
				Position = new Vector2(-2000, -2000),
				Size = new Vector2(336, 118),
			};
			AddChild(_video);
			_video.Stream = AssetRegistry.Instance.Load<VideoStream>(_current.AssetKey);
			_video.Play();
			return;
		}
		_model = GD.Load<PackedScene>("res://gameplay/screens/model_detail/StoryModelViewer.tscn")
			.Instantiate<StoryModelViewer>();
		_model.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
		_model.Position = new Vector2(-2000, -2000);
		_model.Size = new Vector2(336, 118);
		AddChild(_model);
		_model.LoadScene(ModelSceneDefinition.FromStorySignal(_current));
		// A failed load is released at once, and the next tick dequeues the following signal.
		if (_model.InteractionState == ModelInteractionState.Failed)
		{
			ReleaseCurrent();
			return;
		}
		var viewport = _model.GetNode<SubViewport>("ViewportContainer/Viewport");
		// Always-update keeps the offscreen viewport rendering, so the post-draw check can see
		// objects.
		viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
		RenderingServer.FramePostDraw += HandleModelRendered;
		_renderSubscribed = true;
	}

	private void HandleModelRendered()
	{
		// Without a model, the null comparison yields false.
		_modelRendered = _model?.GetNode<SubViewport>("ViewportContainer/Viewport")
			.GetRenderInfo(Viewport.RenderInfoType.Visible, Viewport.RenderInfo.ObjectsInFrame) > 0;
	}

	private void DisconnectRenderSignal()
	{
		if (!_renderSubscribed) return;
		RenderingServer.FramePostDraw -= HandleModelRendered;
		_renderSubscribed = false;
	}

	private void ApplyToTargets(string storyId, Texture2D texture)
	{
		if (!_targets.TryGetValue(storyId, out var targets)) return;
		// The loop runs over a snapshot array rather than the live list.
		foreach (var target in targets.ToArray()) ApplyIfCurrent(storyId, target, texture);
	}

	private static void ApplyIfCurrent(string storyId, IStoryThumbnailTarget target,
		Texture2D texture)
	{
		// A target that has moved to another story id since requesting is skipped.
		if (target is GodotObject godotObject && GodotObject.IsInstanceValid(godotObject)
			&& string.Equals(target.StoryThumbnailId, storyId, StringComparison.Ordinal))
			target.ApplyStoryThumbnail(texture);
	}

	private void ReleaseCurrent()
	{
		DisconnectRenderSignal();
		_video?.Stop();
		_video?.QueueFree();
		_model?.QueueFree();
		_video = null;
		_model = null;
		_current = null;
	}

	public override void _ExitTree()
	{
		DisconnectRenderSignal();
		_video?.Stop();
		_cache.Clear();
		_targets.Clear();
		_queue.Clear();
	}
}
