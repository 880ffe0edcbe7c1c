/*
 * Runs a point-cloud "chaos" puzzle on top of a StoryModelViewer model scene. Bind either hands
 * everything to a Sig27ContinuousChaos session and forwards its events, or builds its own chaos
 * shader override for each mesh surface plus an AnamorphosisTuner. In local mode, drag input feeds
 * the tuner, Advance ticks it, and UpdatePresentation pushes the tuner's angles and score into the
 * camera and shader parameters. When the tuner reports Solved, the original materials and AABBs
 * come back, the camera returns to the overview pose (tweened in twist mode), and interaction is
 * handed back to the viewer. Because any event handler may reset, rebind or unbind, callbacks
 * capture the current tuner and recheck `_ready` and reference identity after raising events.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

public partial class VdeChaosController : Node {
	public VdeChaosSettings Settings { get; private set; }
	public VdeEffectDefinition Effect { get; private set; }
	/// <summary>
	/// When a continuous session exists, every public state property reads from it; otherwise each
	/// is derived from the local `_ready` and `_viewingAvailable` flags.
	/// </summary>
	public bool IsBound => _continuous?.IsBound ?? _ready;
	public bool IsTuning => _continuous?.IsTuning ?? (_ready && !_viewingAvailable);
	public bool ViewingAvailable => _continuous?.ViewingAvailable ?? (_ready && _viewingAvailable);
	/// <summary>
	/// In local mode the puzzle counts as complete only while bound and the tuner is in the Solved
	/// phase. That includes the later viewing period.
	/// </summary>
	public bool PuzzleComplete => _continuous?.PuzzleComplete ?? (_ready && _tuner?.Phase == AnamorphosisPhase.Solved);
	public float AlignmentScore => Tuner?.Score ?? 0f;
	public float SignalQuality => Tuner?.SignalQuality ?? 0f;
	public float LockProgress => Tuner?.LockProgress ?? 0f;
	public float CollapseProgress => Tuner?.CollapseProgress ?? 0f;
	/// <summary>
	/// Idle before binding and Viewing after the handoff. Any tuner phase not listed, such as
	/// Solved while the twist return tween runs, reports Returning.
	/// </summary>
	public VdeChaosPhase Phase {
		get {
			if (_continuous is not null) return _continuous.Phase;
			if (!_ready) return VdeChaosPhase.Idle;
			if (_viewingAvailable) return VdeChaosPhase.Viewing;
			return _tuner.Phase switch {
				AnamorphosisPhase.Chaos => VdeChaosPhase.Chaos,
				AnamorphosisPhase.Resonance => VdeChaosPhase.Resonance,
				AnamorphosisPhase.Collapsing => VdeChaosPhase.Collapsing,
				_ => VdeChaosPhase.Returning,
			};
		}
	}
	public string StatusText => _continuous?.StatusText ?? Phase switch {
		VdeChaosPhase.Idle => "Loading VDE point cloud…",
		VdeChaosPhase.Viewing => "SOLVED — rotate / zoom / select",
		VdeChaosPhase.Returning => "MODEL RESTORED — returning to overview",
		VdeChaosPhase.Collapsing => IsTwist ? "UNTWISTING…" : "COLLAPSING…",
		VdeChaosPhase.Resonance => IsTwist ? "RESONANCE — fine tune both axes and hold" : "RESONANCE — fine tune and hold",
		_ => IsTwist ? "TWIST — drag horizontally / vertically to tune" : "CHAOS — drag to tune the signal",
	};
	public event Action SessionStarted;
	public event Action StageChanged;
	public event Action PuzzleSolved;
	public event Action ViewingStarted;
	public event Action<float> ScoreChanged;
	public event Action<VdeChaosPhase> PhaseChanged;
	/// <summary>
	/// Resolves to the session's tuner in continuous mode, so the score and progress properties
	/// above read from whichever tuner is live.
	/// </summary>
	internal AnamorphosisTuner Tuner => _continuous?.Tuner ?? _tuner;
	internal IReadOnlyList<VdeSurfaceBinding> Bindings => _continuous?.Bindings ?? _bindings;
	internal Camera3D Camera => _camera;
	internal SubViewport Viewport => _viewport;
	internal Control InputSurface => _input;
	internal Vector3 Center => _continuous?.Center ?? _center;
	internal float ModelRadius => _continuous?.ModelRadius ?? _modelRadius;
	internal float Distance => _continuous?.Distance ?? _distance;
	internal float FoldDepth => _continuous?.FoldDepth ?? _foldDepth;
	internal VdePatternSettings PatternSettings => _continuous?.PatternSettings ?? _patternSettings;
	internal int PointCount => _continuous?.PointCount ?? _pointCount;
	internal Sig27ContinuousChaos ContinuousSession => _continuous;
	internal int StageIndex => _continuous?.StageIndex ?? 0;
	/// <summary>
	/// Local mode has a single stage: 0 until solved, then 1.
	/// </summary>
	internal int CompletedStages => _continuous?.CompletedStages ?? (PuzzleComplete ? 1 : 0);
	internal string StageName => _continuous?.StageName;
	internal Tween ViewReturnTween => _viewReturnTween;
	internal bool ManualAdvancement { get; set; }
	internal bool Dragging {
		get => _continuous?.Dragging ?? _dragging;
		set {
			if (_continuous is not null) {
				_continuous.Dragging = value;
				return;
			}

			_dragging = value;
		}
	}
	/// <summary>
	/// Equals sqrt(r² + (1.3·fold)²), since 1.69 is 1.3 squared; e.g. radius 3 and fold depth 4
	/// give sqrt(9 + 27.04) ≈ 6.0.
	/// </summary>
	internal float HierarchicalRadius => Mathf.Sqrt(_modelRadius * _modelRadius + 1.69f * _foldDepth * _foldDepth);
	private readonly List<VdeSurfaceBinding> _bindings = [];
	private StoryModelViewer _viewer;
	private ModelSceneDefinition _definition;
	private Camera3D _camera;
	private SubViewport _viewport;
	private Control _input;
	private AnamorphosisTuner _tuner;
	private Sig27ContinuousChaos _continuous;
	private Vector3 _center;
	private Vector2 _overviewAngles;
	private float _modelRadius;
	private float _distance;
	private float _tuningDistance;
	private float _amplitude;
	private float _foldDepth;
	private VdePatternSettings _patternSettings;
	private Tween _viewReturnTween;
	private bool _ready;
	private bool _active;
	private bool _viewingAvailable;
	private bool _dragging;
	private bool _hasInputSubscriptions;
	/// <summary>
	/// -1 means no touch owns the gesture; while a touch owns it, mouse motion is ignored.
	/// </summary>
	private int _touchIndex = -1;
	private int _pointCount;
	/// <summary>
	/// Microsecond ticks of the last press or drag, used to time each drag step.
	/// </summary>
	private ulong _lastMotion;
	/// <summary>
	/// Camera state captured after the scene loads, so Unbind can put the camera back if the puzzle
	/// was left unsolved.
	/// </summary>
	private Transform3D _originalCameraTransform;
	private float _originalFov;
	private float _originalNear;
	private float _originalFar;
	private Camera3D.ProjectionType _originalProjection;
	private bool _hasCameraSnapshot;
	/// <summary>
	/// Last phase sent through PhaseChanged; PublishPhase compares against it to suppress repeats.
	/// </summary>
	private VdeChaosPhase _reportedPhase;
	private bool IsExperiment => Effect.UsesChaosShader;
	private bool IsTwist => Effect.InputMode == VdeInputMode.Twist;
	private bool IsHierarchical => Effect.Id == VdeEffectId.HierarchicalClusters;
	private int VdeIndex => Effect.ShaderPattern;
	private AnamorphosisPhase CurrentPhase => _tuner.Phase;
	private int Seed => Settings.Seed;
	private float ScrambleStrength => Settings.ScrambleStrength;
	private int GridDivisions => Settings.GridDivisions;
	private float NoiseFrequency => Settings.NoiseFrequency;
	private float FourDDepthStrength => Settings.FourDDepthStrength;
	private float NebulaThickness => Settings.NebulaThickness;
	private float ResonanceDegrees => Settings.ResonanceDegrees;
	private float SnapDegrees => Settings.SnapDegrees;
	/// <summary>
	/// Processing stays off until SetActive turns it on for an active, tuning session.
	/// </summary>
	public override void _Ready() => SetProcess(false);
	/// <summary>
	/// Continuous collapse is accepted only for the one scene id checked below, and only when that
	/// scene is not prop-only. Unbind runs first, so rebinding releases the previous session's
	/// subscriptions and overrides.
	/// </summary>
	public void Bind(StoryModelViewer viewer, ModelSceneDefinition definition, VdeChaosSettings settings) {
		ArgumentNullException.ThrowIfNull(viewer);
		ArgumentNullException.ThrowIfNull(definition);
		ArgumentNullException.ThrowIfNull(settings);
		settings.Validate();
		if (settings.ContinuousCollapse && (definition.Id != "story.ch01.signal27" || definition.IsPropOnly))
			throw new ArgumentException("Continuous collapse requires the SIG27 parent scene.", nameof(definition));
		Unbind();
		_viewer = viewer;
		_definition = definition;
		Settings = settings;
		Effect = VdeEffectCatalog.Get(settings.Effect);
		_camera = viewer.GetNode<Camera3D>("ViewportContainer/Viewport/Camera");
		_viewport = viewer.GetNode<SubViewport>("ViewportContainer/Viewport");
		_input = viewer.GetNode<Control>("InputSurface");
		// Any failure while binding tears the partial state back down to idle before rethrowing.
		try {
			if (settings.ContinuousCollapse) {
				_continuous = new Sig27ContinuousChaos();
				_continuous.SessionStarted += ForwardContinuousSessionStarted;
				_continuous.StageChanged += ForwardContinuousStageChanged;
				_continuous.PuzzleSolved += ForwardContinuousSolved;
				_continuous.ViewingStarted += ForwardContinuousViewing;
				_continuous.ScoreChanged += ForwardScore;
				// Marks the controller bound so _Process keeps calling into the session; the
				// session's own IsBound then drives the public state.
				_ready = true;
				_continuous.Bind(viewer, definition, settings);
				return;
			}
			// The flag records that these handlers were attached, so Unbind detaches only what
			// exists.
			_input.GuiInput += OnInput; _input.MouseExited += StopGesture; _hasInputSubscriptions = true;
			BuildBindings();
		} catch {
			Unbind();
			throw;
		}
	}
	/// <summary>
	/// The flag is stored before any early return, so a later Reset or Unbind sees the caller's
	/// latest activity.
	/// </summary>
	public void SetActive(bool active) {
		_active = active;
		if (_continuous is not null) {
			_continuous.SetActive(active);
			SetProcess(active && IsTuning);
			return;
		}
		if (!_ready) return;
		// The viewer becomes interactive only after the solved model has been handed back.
		_viewer.SetActive(active && ViewingAvailable);
		if (!active) {
			StopGesture();
			_viewReturnTween?.Pause();
			// Once renders a single further frame and then stops updating the viewport.
			_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
		} else if (IsTuning) {
			_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
			if (GetWindow().HasFocus()) _viewReturnTween?.Play();
		}
		SetProcess(active && IsTuning);
	}
	public override void _Process(double delta) {
		if (!_ready || !_active) return;
		// Losing window focus ends the gesture, pauses the return tween and freezes rendering, so
		// nothing advances in the background.
		if (!GetWindow().HasFocus()) {
			if (_continuous is not null) _continuous.Dragging = false;
			StopGesture();
			_viewReturnTween?.Pause();
			_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
			return;
		}
		_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
		_viewReturnTween?.Play();
		// With ManualAdvancement set, the caller drives Advance itself.
		if (!ManualAdvancement) Advance((float)delta);
	}
	internal void Advance(float seconds) {
		if (_continuous is not null) { _continuous.Advance(seconds); PublishPhase(); return; }
		// No ticking after the handoff or once the tuner has solved.
		if (!_ready || !_active || ViewingAvailable || CurrentPhase == AnamorphosisPhase.Solved) return;
		var tuner = _tuner;
		// Tick may raise Solved, and that handler may reset or unbind. The tuner is captured and
		// rechecked so a stale or solved state is never repainted.
		tuner.Tick(seconds, _dragging);
		if (_ready && ReferenceEquals(_tuner, tuner) && tuner.Phase != AnamorphosisPhase.Solved) UpdatePresentation();
	}
	/// <summary>
	/// A solved session has already removed its chaos overrides, so it is rebuilt through a full
	/// Bind. Fields are copied to locals first because Bind's Unbind clears them, `_active`
	/// included, and SetActive then restores that activity.
	/// </summary>
	public void Reset() {
		if (_continuous is not null) { _continuous.Reset(); SetProcess(_active && IsTuning); return; }
		if (!_ready) return;
		if (CurrentPhase == AnamorphosisPhase.Solved) {
			var viewer = _viewer;
			var definition = _definition;
			var settings = Settings;
			var active = _active;
			Bind(viewer, definition, settings); SetActive(active); return;
		}
		ResetState();
	}
	/// <summary>
	/// Clears the gesture, the tween and the viewing flag, rewinds the tuner, reapplies each chaos
	/// material and chaos AABB, and redraws. The SessionStarted handlers may unbind or rebind, so
	/// the tuner identity is checked before continuing.
	/// </summary>
	private void ResetState() {
		StopGesture(); _viewReturnTween?.Kill(); _viewReturnTween = null; _viewingAvailable = false; _viewer.SetActive(false);
		var resetTuner = _tuner;
		_tuner.Reset(); SessionStarted?.Invoke();
		if (!_ready || !ReferenceEquals(_tuner, resetTuner)) return;
		foreach (var binding in _bindings) { binding.Mesh.CustomAabb = binding.ChaosAabb; binding.Mesh.SetSurfaceOverrideMaterial(binding.Surface, binding.Chaos); binding.Chaos.SetShaderParameter(IsExperiment ? "experiment" : "pattern", Effect.ShaderPattern); }
		UpdatePresentation(); SetProcess(_active);
	}
	private void ForwardScore(float score) => ScoreChanged?.Invoke(score);
	/// <summary>
	/// Publishes the phase first, then raises the event only if the same session is still current,
	/// still bound and on the same tuner. If a PhaseChanged handler resets or replaces it, the
	/// stale notification is dropped.
	/// </summary>
	private void ForwardContinuousEvent(Action notify) {
		var session = _continuous;
		var tuner = session?.Tuner;
		PublishPhase();
		if (session?.IsBound == true && ReferenceEquals(_continuous, session) && ReferenceEquals(session.Tuner, tuner)) notify?.Invoke();
	}
	private void ForwardContinuousSessionStarted() => ForwardContinuousEvent(SessionStarted);
	private void ForwardContinuousStageChanged() => ForwardContinuousEvent(StageChanged);
	private void ForwardContinuousSolved() => ForwardContinuousEvent(PuzzleSolved);
	/// <summary>
	/// Processing stops on entering viewing, because the session no longer needs per-frame ticks.
	/// </summary>
	private void ForwardContinuousViewing() { SetProcess(false); ForwardContinuousEvent(ViewingStarted); }
	private void PublishPhase() {
		var phase = Phase;
		if (_reportedPhase == phase) return;
		_reportedPhase = phase;
		PhaseChanged?.Invoke(phase);
	}
	/// <summary>
	/// Safe to call repeatedly; a second call finds nothing subscribed and no bindings left.
	/// </summary>
	public void Unbind() {
		if (_continuous is not null) {
			_continuous.SessionStarted -= ForwardContinuousSessionStarted;
			_continuous.StageChanged -= ForwardContinuousStageChanged;
			_continuous.PuzzleSolved -= ForwardContinuousSolved;
			_continuous.ViewingStarted -= ForwardContinuousViewing;
			_continuous.ScoreChanged -= ForwardScore;
			_continuous.Unbind();
			_continuous = null;
		}
		// Decided before `_viewingAvailable` is cleared below. A solved, viewing model keeps the
		// camera at its overview pose; an unsolved one gets the pre-puzzle snapshot back.
		var restoreOriginalCamera = _hasCameraSnapshot && !_viewingAvailable;
		_ready = false; StopGesture(); _viewReturnTween?.Kill(); _viewReturnTween = null;
		if (_tuner is not null) { _tuner.Solved -= OnSolved; _tuner.ScoreChanged -= ForwardScore; }
		if (_hasInputSubscriptions && GodotObject.IsInstanceValid(_input)) { _input.GuiInput -= OnInput; _input.MouseExited -= StopGesture; }
		_hasInputSubscriptions = false;
		// Nodes may already be freed, for example during tree exit, so each restore is guarded by
		// an instance-validity check.
		foreach (var binding in _bindings) if (GodotObject.IsInstanceValid(binding.Mesh)) { binding.Mesh.SetSurfaceOverrideMaterial(binding.Surface, binding.Original); binding.Mesh.CustomAabb = binding.OriginalAabb; }
		if (restoreOriginalCamera && GodotObject.IsInstanceValid(_camera)) { _camera.GlobalTransform = _originalCameraTransform; _camera.Projection = _originalProjection; _camera.Fov = _originalFov; _camera.Near = _originalNear; _camera.Far = _originalFar; }
		// The viewer receives the caller's activity before `_active` is cleared.
		if (GodotObject.IsInstanceValid(_viewer)) _viewer.SetActive(_active);
		_bindings.Clear(); _tuner = null; _viewer = null; _definition = null; _camera = null; _viewport = null; _input = null;
		_hasCameraSnapshot = _viewingAvailable = _active = false; _pointCount = 0;
		// With nothing bound, Phase is Idle, and that is what gets published.
		Settings = null; Effect = null; SetProcess(false); PublishPhase();
	}
	public override void _ExitTree() => Unbind();
	private void BuildBindings() {
		// Bind has already unbound, so this mainly guards against leftover state; `_ready` stays
		// false until the bindings are complete.
		StopGesture(); _viewReturnTween?.Kill(); _viewReturnTween = null; _ready = false;
		if (_tuner is not null) _tuner.Solved -= OnSolved;
		_bindings.Clear(); _pointCount = 0;
		// The camera is forced to the perspective overview framing before loading, so the snapshot
		// below captures that pose. The scene must end in Overview or Focused, otherwise binding
		// fails.
		_camera.Projection = Camera3D.ProjectionType.Perspective; _camera.Fov = StoryModelViewer.OverviewFov; _viewer.LoadScene(_definition);
		if (_viewer.InteractionState is not (ModelInteractionState.Overview or ModelInteractionState.Focused)) throw new InvalidOperationException("Cannot bind VDE to an unavailable model scene.");
		_originalCameraTransform = _camera.GlobalTransform; _originalProjection = _camera.Projection; _originalFov = _camera.Fov; _originalNear = _camera.Near; _originalFar = _camera.Far; _hasCameraSnapshot = true;
		// Rejoin the same published viewer contract used by normal model
		// detail: the scene is loaded for a deterministic target, but its
		// material and interaction state remain edit-only until the puzzle is
		// solved and every VDE surface override is cleared.
		_viewer.SetActive(false);
		var content = _viewer.GetNode<Node3D>("ViewportContainer/Viewport/ContentRoot"); var bounds = StoryModelViewer.CalculateModelBounds(content);
		// Half the bounds diagonal; e.g. 2×2×1 bounds have a diagonal of 3, giving a radius of
		// 1.5.
		_modelRadius = bounds.Size.Length() * .5f;
		if (!bounds.Size.IsFinite() || !float.IsFinite(_modelRadius) || _modelRadius <= .00001f) throw new InvalidOperationException("VDE requires finite nonzero model bounds.");
		_center = content.GlobalTransform * bounds.GetCenter();
		// Yaw comes from atan2(x, z) and pitch from asin(y) of the unit vector from the model
		// center to the camera; a camera straight along +Z gives (0, 0).
		var direction = (_camera.GlobalPosition - _center); _distance = direction.Length(); var n = direction.Normalized(); _overviewAngles = new Vector2(Mathf.Atan2(n.X, n.Z), Mathf.Asin(n.Y));
		// Twist mode tunes angles that start at zero within limits of 1.6 by 1.3; other modes tune
		// toward the overview angles.
		_tuner = new AnamorphosisTuner(IsTwist ? Vector2.Zero : _overviewAngles, IsTwist, limits: IsTwist ? new Vector2(1.6f, 1.3f) : null) { ResonanceDegrees = ResonanceDegrees, SnapDegrees = SnapDegrees, CollapseSeconds = Effect.CollapseSeconds };
		// Twist mode pulls the camera back to at least 3.5 radii; e.g. radius 2 and distance 5
		// give 7. The scramble amplitude scales with the bounds diagonal.
		_tuner.Solved += OnSolved; _tuner.ScoreChanged += ForwardScore; _tuningDistance = IsTwist ? Math.Max(_distance, _modelRadius * 3.5f) : _distance; _amplitude = bounds.Size.Length() * ScrambleStrength;
		// Fold depth is capped at 45% of the camera distance. PatternSettings bundles the same
		// grid, noise, seed and fold values that the non-experiment shader receives below.
		var largestSide = Math.Max(bounds.Size.X, Math.Max(bounds.Size.Y, bounds.Size.Z)); var target = _center + AnamorphosisTuner.Direction(_overviewAngles) * _distance; _foldDepth = Math.Min(bounds.Size.Length() * .45f * FourDDepthStrength, _distance * .45f); _patternSettings = new VdePatternSettings(target, content.GlobalTransform * bounds.Position, largestSide / GridDivisions, _amplitude, _distance, NoiseFrequency / largestSide, (uint)Seed, _center, _foldDepth, largestSide * NebulaThickness);
		var chaosShader = GD.Load<Shader>(Effect.ShaderPath) ?? throw new InvalidOperationException("VDE effect shader is unavailable.");
		// Every mesh under the content root must be a point cloud; one failure throws, and Bind's
		// catch undoes what was built so far.
		foreach (MeshInstance3D mesh in content.FindChildren("*", "MeshInstance3D", true, false)) {
			if (!PointCloudElevationColor.IsPointCloud(mesh.Mesh)) throw new InvalidOperationException("VDE requires point primitives on every model surface.");
			var inverseBasis = mesh.GlobalBasis.Inverse();
			// Keep a one-unit object-space payload. The fold shader can extend this by
			// its own depth and the model's full safe thickness before fitting it to
			// the populated content bounds.
			var shiftPadding = Math.Max(Math.Max(_amplitude + bounds.Size.Length(), .62f * (_distance + bounds.Size.Length())), bounds.Size.Length() * 2f + _foldDepth * 1.08f + Mathf.Sqrt(3f) * _patternSettings.NebulaThickness) * Math.Max(inverseBasis.X.Length(), Math.Max(inverseBasis.Y.Length(), inverseBasis.Z.Length())) * 1.75f;
			var originalAabb = mesh.CustomAabb; var chaosAabb = mesh.Mesh.GetAabb().Grow(shiftPadding);
			// Experiment and hierarchical effects instead get a cube centered on the model center.
			// Its half extent includes a √3 factor to cover the cube's corners.
			if (IsExperiment || IsHierarchical) {
				var experimentalExtent = (IsHierarchical ? HierarchicalRadius : _modelRadius * (IsTwist ? 1f : 3f)) * Math.Max(inverseBasis.X.Length(), Math.Max(inverseBasis.Y.Length(), inverseBasis.Z.Length())) * Mathf.Sqrt(3f);
				var localCenter = mesh.ToLocal(_center); chaosAabb = new Aabb(localCenter - Vector3.One * experimentalExtent, Vector3.One * experimentalExtent * 2f);
			}
			for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++) {
				// Counts vertices across every surface for the log line and PointCount.
				var points = mesh.Mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Vertex].AsVector3Array(); _pointCount += points.Length;
				var material = new ShaderMaterial { Shader = chaosShader };
				// The shader receives the model's local point cloud. Move the reference
				// world-space target into mesh-local space before comparing/fitting it.
				material.SetShaderParameter("world_to_local", mesh.GlobalTransform.AffineInverse());
				material.SetShaderParameter("cloud_center", _center);
				material.SetShaderParameter("seed", Seed);
				// Preserve the original cross-surface offsets: surface 0 keeps the
				// model seed, while every later mesh/surface adds its own stride.
				material.SetShaderParameter("point_seed", (long)PointSeed(_bindings.Count));
				if (IsExperiment) { material.SetShaderParameter("model_radius", _modelRadius); material.SetShaderParameter("experiment", Effect.ShaderPattern); }
				else {
					material.SetShaderParameter("target_camera", target);
					material.SetShaderParameter("amplitude", _amplitude);
					material.SetShaderParameter("grid_origin", content.GlobalTransform * bounds.Position);
					material.SetShaderParameter("cell_size", largestSide / GridDivisions);
					material.SetShaderParameter("noise_scale", NoiseFrequency / largestSide);
					material.SetShaderParameter("reference_distance", _distance);
					material.SetShaderParameter("fold_depth", _foldDepth);
					material.SetShaderParameter("nebula_thickness", _patternSettings.NebulaThickness);
				}
				// Keeps the surface's prior override and AABB so both Unbind and OnSolved can put
				// them back.
				_bindings.Add(new VdeSurfaceBinding(mesh, surface, mesh.GetSurfaceOverrideMaterial(surface), originalAabb, chaosAabb, material));
			}
		}
		// Near and far are only widened, never narrowed, so the scattered cloud is not clipped.
		_camera.Near = Math.Min(_camera.Near, .01f); _camera.Far = Math.Max(_camera.Far, _distance + bounds.Size.Length() + _amplitude * 2f);
		if (IsExperiment) _camera.Far = Math.Max(_camera.Far, _distance * 1.45f + _modelRadius * 3.0f);
		if (IsTwist) _camera.Far = Math.Max(_camera.Far, _tuningDistance + _modelRadius + 1f);
		if (IsHierarchical) _camera.Far = Math.Max(_camera.Far, _distance * 1.28f + HierarchicalRadius + 1f);
		_ready = true;
		var resetTuner = _tuner;
		// ResetState raises SessionStarted, and a handler may unbind or rebind, so the log line
		// runs only if this binding survived.
		ResetState();
		if (!_ready || !ReferenceEquals(_tuner, resetTuner)) return;
		GD.Print($"VDE real model: {_definition.Id}, points={_pointCount}, surfaces={_bindings.Count}, seed={Seed}, pattern={Effect.PatternName}.");
	}
	internal void UpdatePresentation() {
		if (_continuous is not null) { _continuous.UpdatePresentation(); PublishPhase(); return; }
		// Skipped after the handoff, so chaos presentation never overwrites the restored view.
		if (!_ready || _viewingAvailable) return;
		_viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
		if (IsTwist) {
			// Tuning has its own wider stage of operation. The restored story
			// camera is not moved merely to create a larger frustum, so the full
			// served model remains in view at every guided extreme. The overview
			// field of view is restored only by the final upright return.
			_camera.Fov = 50f;
			// Twist mode keeps the camera at the overview direction and only feeds the tuner
			// angles and score to the shader.
			_camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(_overviewAngles) * _tuningDistance, _center, Vector3.Up);
			foreach (var binding in _bindings) {
				binding.Chaos.SetShaderParameter("twist_control", _tuner.Angles);
				binding.Chaos.SetShaderParameter("resonance", _tuner.Score);
			}
			PublishPhase();
			return;
		}
		// Fold weight and the 4D rotation are both derived from how close the tuner's score is to
		// resonance.
		var foldWeight = PointCloudVdeOperator.FoldWeight(_tuner.Score);
		var rotation = PointCloudVdeOperator.FoldRotation(PointCloudVdeOperator.FoldAngles(_tuner.Angles, _tuner.TargetAngles, _tuner.Score));
		// Expand only the extra room needed by the momentary 4D fold so a collapsing
		// payload cannot clip. This stays behind the chaos cloud rather than
		// replacing the user's viewpoint with a hard-coded wider camera. The
		// ordinary experiments keep the restored story framing unchanged.
		var dynamicDistance = _distance * (1f + Effect.FramingExpansion * foldWeight);
		_camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(_tuner.Angles) * dynamicDistance, _center, Vector3.Up);
		// `chaos` eases from 1 to 0 along a smoothstep of collapse progress, while experiments
		// receive control values and folds receive a rotation and weight.
		foreach (var binding in _bindings) { binding.Chaos.SetShaderParameter("chaos", 1f - Mathf.SmoothStep(0f, 1f, _tuner.CollapseProgress)); binding.Chaos.SetShaderParameter("resonance", _tuner.Score); if (IsExperiment) binding.Chaos.SetShaderParameter("control", PointCloudChaosOperator.Controls(_tuner.Angles, _tuner.TargetAngles, _tuner.Score)); else { binding.Chaos.SetShaderParameter("rotation_4d", rotation); binding.Chaos.SetShaderParameter("fold_weight", foldWeight); } }
		PublishPhase();
	}
	/// <summary>
	/// Restores the original surfaces and returns the camera to the overview pose. In non-twist
	/// mode viewing is handed back at once; twist mode waits for the return tween.
	/// </summary>
	private void OnSolved() {
		var solvedTuner = _tuner;
		StopGesture();
		// The twist's deliberate rest pose is not necessarily a numeric zero: the twist
		// shader centers its X/Z display rotation differently for odd cells and
		// applies a center/depth relief. Present one final raw-target frame while
		// still active, then remove the material overrides atomically.
		if (IsTwist) UpdatePresentation();
		// The final twist frame may fire handlers that unbind, so the tuner identity is checked
		// before touching bindings.
		if (!_ready || !ReferenceEquals(_tuner, solvedTuner)) return;
		foreach (var binding in _bindings) { binding.Mesh.SetSurfaceOverrideMaterial(binding.Surface, binding.Original); binding.Mesh.CustomAabb = binding.OriginalAabb; }
		if (IsTwist) {
			// The twist's final X/Z orientation may differ from the story camera.
			// Reuse the puzzle's continuous angular path for one short removable
			// Tween whose callback returns explicitly to fitted-model viewer state.
			var fromAngles = _overviewAngles;
			var fromFov = _camera.Fov;
			_viewReturnTween = CreateTween();
			_viewReturnTween.TweenMethod(Callable.From<float>(progress => {
				var eased = Mathf.SmoothStep(0f, 1f, progress);
				var angles = new Vector2(Mathf.LerpAngle(fromAngles.X, _overviewAngles.X, eased), Mathf.Lerp(fromAngles.Y, _overviewAngles.Y, eased));
				_camera.Fov = Mathf.Lerp(fromFov, StoryModelViewer.OverviewFov, eased);
				_camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(angles) * Mathf.Lerp(_tuningDistance, _distance, eased), _center, Vector3.Up);
			}), 0f, 1f, .6);
			// The handoff runs only if this same solved tuner is still bound when the tween ends.
			_viewReturnTween.Finished += () => { if (_ready && ReferenceEquals(_tuner, solvedTuner)) FinishViewing(); };
			// Paused while inactive; SetActive or _Process resumes it.
			if (!_active) _viewReturnTween.Pause();
			// At this point the tuner is Solved and viewing is not yet available, so the published
			// phase is Returning.
			PublishPhase();
			if (!_ready || !ReferenceEquals(_tuner, solvedTuner)) return;
			PuzzleSolved?.Invoke();
			return;
		}
		// Non-twist modes snap straight to the overview pose and hand off in the same call.
		_camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(_overviewAngles) * _distance, _center, Vector3.Up);
		PuzzleSolved?.Invoke();
		if (_ready && ReferenceEquals(_tuner, solvedTuner)) FinishViewing();
	}
	private void FinishViewing() {
		var viewedTuner = _tuner;
		// Cleared because the tween, if any, has finished, and later code must not pause or kill
		// it.
		_viewReturnTween = null;
		// Return to the ordinary fixed framing and expose the original model only
		// after the camera has come home. _viewingAvailable suppresses the
		// chaos-state presentation code during this handoff.
		_camera.Fov = StoryModelViewer.OverviewFov;
		_camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(_overviewAngles) * _distance, _center, Vector3.Up);
		_viewingAvailable = true;
		_viewer.SetActive(_active);
		// Processing stops because nothing needs ticking while the viewer owns interaction.
		SetProcess(false); PublishPhase();
		if (!_ready || !ReferenceEquals(_tuner, viewedTuner)) return;
		ViewingStarted?.Invoke();
		GD.Print("VDE solved; original model restored.");
	}
	private void OnInput(InputEvent input) {
		if (!_ready || !_active || !GetWindow().HasFocus() || ViewingAvailable) return;
		// During collapse or after solving, input is consumed without affecting the tuner.
		if (CurrentPhase is AnamorphosisPhase.Solved or AnamorphosisPhase.Collapsing) { _input.AcceptEvent(); return; }
		switch (input) {
			// A left-button press or release starts or ends the drag and resets the motion clock.
			case InputEventMouseButton mouse when mouse.ButtonIndex == MouseButton.Left: _dragging = mouse.Pressed; _lastMotion = Time.GetTicksUsec(); break;
			case InputEventMouseMotion motion when _dragging && _touchIndex < 0: Drag(motion.Relative); break;
			// The first touch claims the gesture and other touch indices are ignored; releasing it
			// frees the slot.
			case InputEventScreenTouch touch when _touchIndex < 0 || touch.Index == _touchIndex: _touchIndex = touch.Pressed ? touch.Index : -1; _dragging = touch.Pressed; _lastMotion = Time.GetTicksUsec(); break;
			case InputEventScreenDrag drag when drag.Index == _touchIndex: Drag(drag.Relative); break;
		}
		_input.AcceptEvent();
	}
	/// <summary>
	/// Passes the elapsed seconds since the last event, converted from microseconds; 16,000 µs
	/// becomes 0.016 s.
	/// </summary>
	private void Drag(Vector2 relative) { var now = Time.GetTicksUsec(); _tuner.Drag(relative, (now - _lastMotion) / 1_000_000f); _lastMotion = now; }
	/// <summary>
	/// Safe before a tuner exists, which is why Bind and Unbind can call it at any point.
	/// </summary>
	private void StopGesture() { _dragging = false; _touchIndex = -1; _tuner?.StopMotion(); }
	/// <summary>
	/// Continuous mode uses the session's seeding; otherwise it is the base seed plus the surface
	/// index times the effect's stride.
	/// </summary>
	internal uint PointSeed(int surface) => _continuous?.PointSeed(surface) ?? (uint)(Seed + surface * Effect.PointSeedStride);
}
