/*
 * Loads a model scene into a 3D viewport, frames it, and turns pointer input into orbiting,
 * zooming and prop picking. LoadScene moves the instantiated scene's top-level nodes under
 * ContentRoot, gives point-cloud surfaces a default material where none is set, indexes the
 * declared props by node name, then derives the camera centre and distance from the content
 * bounds. OnInput changes _angles or _zoom and calls PlaceCamera after each, and a press and
 * release with little travel goes to Pick, which moves the view between Overview, Selected and
 * Focused. Every state change passes through SetState, which raises InteractionStateChanged even
 * when the state is unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>Camera distance that frames a model of a given size.</summary>
public readonly record struct ModelCameraPlacement(float Distance, float Fov);

/// <summary>
/// The 3D view of a model scene (scene StoryModelViewer.tscn): ViewportContainer/Viewport holds the
/// Camera and the ContentRoot the model loads into; InputSurface takes the pointer. Drag orbits, the
/// wheel zooms; a click on a prop selects it, a second click focuses it, Back returns to overview.
/// </summary>
public partial class StoryModelViewer : Control
{
    public const float OverviewFov = 38f;
    private static readonly Vector2 OverviewAngles = new(0.6f, 0.3f);
    private const float ClickSlop = 6f;
    private const float PickRadius = 96f;
    /// <summary>
    /// Node name to prop node; _propKeys maps the same names to asset keys, and both are filled
    /// only by LoadScene and cleared only by UnloadScene.
    /// </summary>
    private readonly Dictionary<string, Node3D> _props = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _propKeys = new(StringComparer.Ordinal);
    private SubViewport _viewport = null!;
    private Camera3D _camera = null!;
    private Node3D _content = null!;
    private Control _input = null!;
    private Vector2 _angles = OverviewAngles;
    private Vector3 _center;
    private float _distance = 1f;
    /// <summary>
    /// Multiplies _distance; the wheel keeps it within 0.4 to 2.5, and load, overview and focus
    /// reset it to 1.
    /// </summary>
    private float _zoom = 1f;
    private bool _active;
    private bool _pressed;
    /// <summary>
    /// Pixel length of pointer motion since the last press; a release under ClickSlop (6 px) counts
    /// as a click.
    /// </summary>
    private float _dragTravel;

    public ModelInteractionState InteractionState { get; private set; }
    public string? SelectedPropId { get; private set; }
    /// <summary>
    /// SelectedPropId is only ever taken from _props keys, which _propKeys shares, so this lookup
    /// finds it.
    /// </summary>
    public string? FocusedPropAssetKey => InteractionState == ModelInteractionState.Focused && SelectedPropId is not null
        ? _propKeys[SelectedPropId] : null;
    public event Action? InteractionStateChanged;

    public override void _Ready()
    {
        // Stretch keeps the SubViewport at the container's size, which Aspect and Pick's scaling
        // depend on.
        GetNode<SubViewportContainer>("ViewportContainer").Stretch = true;
        _viewport = GetNode<SubViewport>("ViewportContainer/Viewport");
        _camera = GetNode<Camera3D>("ViewportContainer/Viewport/Camera");
        _content = GetNode<Node3D>("ViewportContainer/Viewport/ContentRoot");
        _input = GetNode<Control>("InputSurface");
        _input.GuiInput += OnInput;
        _camera.Current = true;
    }

    public override void _ExitTree()
    {
        if (_input is not null) _input.GuiInput -= OnInput;
    }

    public void LoadScene(ModelSceneDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Frees any earlier model and its prop entries first, so nothing from a previous scene
        // survives the load.
        UnloadScene();
        SetState(ModelInteractionState.Loading);
        try
        {
            var scene = AssetRegistry.Instance.Load<PackedScene>(definition.ModelAssetKey).Instantiate<Node3D>();
            // The model's top-level nodes become ContentRoot's children, as the stages of SIG27 name them.
            foreach (var child in scene.GetChildren().ToArray())
            {
                scene.RemoveChild(child);
                _content.AddChild(child);
            }
            scene.Free();
            // Only meshes whose every surface draws points get the material, and an override
            // already set on a surface is kept.
            foreach (var mesh in _content.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                if (PointCloudElevationColor.IsPointCloud(mesh.Mesh))
                    for (var surface = 0; surface < mesh.Mesh!.GetSurfaceCount(); surface++)
                        mesh.SetSurfaceOverrideMaterial(surface, mesh.GetSurfaceOverrideMaterial(surface) ?? PointCloudElevationColor.CreateMaterial());
            // A declared prop whose node is missing or not a Node3D is skipped; "model.x.prop01"
            // is looked up as node "prop01".
            foreach (var key in definition.PropAssetKeys)
                if (_content.FindChild(ModelSceneDefinition.PropNodeName(key), true, false) is Node3D prop)
                {
                    _props[prop.Name] = prop;
                    _propKeys[prop.Name] = key;
                }
            var bounds = CalculateModelBounds(_content);
            // A model with no visible meshes yields a zero-size box, so it lands in the catch
            // below and the state becomes Failed.
            if (!bounds.Size.IsFinite() || bounds.Size.Length() <= 0.00001f) throw new InvalidOperationException("The model has no points.");
            // The bounds are in ContentRoot's local space; its GlobalTransform maps the centre
            // into world space for PlaceCamera.
            _center = _content.GlobalTransform * bounds.GetCenter();
            _distance = CalculateCameraPlacement(bounds.Size, Aspect, 1.15f).Distance;
            _angles = OverviewAngles;
            _zoom = 1f;
            _camera.Projection = Camera3D.ProjectionType.Perspective;
            _camera.Fov = OverviewFov;
            // The clip planes only widen and are never narrowed back: a distance of 10 gives a
            // near plane of at most 0.1 and a far plane of at least 40, which also covers the
            // farthest zoom of 2.5.
            _camera.Near = Math.Min(_camera.Near, _distance * 0.01f);
            _camera.Far = Math.Max(_camera.Far, _distance * 4f);
            PlaceCamera();
            SetState(ModelInteractionState.Overview);
        }
        catch (Exception error)
        {
            // Nodes already moved under ContentRoot before the failure stay there until the next
            // UnloadScene.
            GD.PushWarning($"Model scene unavailable for {definition.Id}: {error.Message}");
            SetState(ModelInteractionState.Failed);
        }
    }

    public void UnloadScene()
    {
        _pressed = false;
        _props.Clear();
        _propKeys.Clear();
        SelectedPropId = null;
        if (_content is not null)
            foreach (var child in _content.GetChildren().ToArray())
            {
                _content.RemoveChild(child);
                // Removing the child before QueueFree takes it out of ContentRoot at once, even
                // though freeing waits until the end of the frame.
                child.QueueFree();
            }
        if (InteractionState != ModelInteractionState.Uninitialized) SetState(ModelInteractionState.Uninitialized);
    }

    /// <summary>An inactive viewer keeps its view but takes no input.</summary>
    public void SetActive(bool active)
    {
        _active = active;
        // Dropping the press keeps a release that arrives after reactivation from counting as a
        // click.
        if (!active) _pressed = false;
    }

    /// <summary>Steps a selected or focused view back to the overview; false when already there.</summary>
    public bool TryReturnToOverview()
    {
        if (InteractionState is not (ModelInteractionState.Selected or ModelInteractionState.Focused)) return false;
        SelectedPropId = null;
        // Bounds are recomputed each time rather than cached; the orbit angles are kept, so only
        // the centre, distance and zoom return.
        var bounds = CalculateModelBounds(_content);
        _center = _content.GlobalTransform * bounds.GetCenter();
        _distance = CalculateCameraPlacement(bounds.Size, Aspect, 1.15f).Distance;
        _zoom = 1f;
        PlaceCamera();
        SetState(ModelInteractionState.Overview);
        return true;
    }

    /// <summary>The bounds of every visible point under <paramref name="content"/>, in its local space.</summary>
    public static Aabb CalculateModelBounds(Node3D content)
    {
        ArgumentNullException.ThrowIfNull(content);
        Aabb? bounds = null;
        var toLocal = content.GlobalTransform.AffineInverse();
        foreach (var mesh in content.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            if (mesh.Mesh is null || !mesh.IsVisibleInTree()) continue;
            var box = mesh.Mesh.GetAabb();
            // Maps each mesh's local space into ContentRoot's local space.
            var transform = toLocal * mesh.GlobalTransform;
            for (var corner = 0; corner < 8; corner++)
            {
                // The bits of corner pick each axis's extent: corner 5 (binary 101) gives position
                // + (size.X, 0, size.Z). Transforming all eight corners keeps rotated boxes fully
                // enclosed.
                var point = transform * (box.Position + box.Size * new Vector3(corner & 1, (corner >> 1) & 1, (corner >> 2) & 1));
                bounds = bounds?.Expand(point) ?? new Aabb(point, Vector3.Zero);
            }
        }
        // With no visible mesh this is a zero-size box, which LoadScene treats as failure.
        return bounds ?? new Aabb();
    }

    /// <summary>
    /// The distance at which a box of <paramref name="size"/> fills the 38° view, width by the aspect,
    /// times <paramref name="margin"/>, measured from the box's centre.
    /// </summary>
    public static ModelCameraPlacement CalculateCameraPlacement(Vector3 size, float aspect, float margin)
    {
        var halfTan = Mathf.Tan(Mathf.DegToRad(OverviewFov) * 0.5f);
        // Size (2, 2, 2) at aspect 1 with margin 1.15: halfTan is tan 19°, about 0.344, fit is
        // about 2.90, and the distance is 2.90 × 1.15 + 1 ≈ 4.34; the half depth is added because
        // fit frames the box's front face.
        var fit = Math.Max(size.Y * 0.5f / halfTan, size.X * 0.5f / (halfTan * Math.Max(aspect, 0.01f)));
        return new(Math.Max(fit, 0.001f) * margin + size.Z * 0.5f, OverviewFov);
    }

    /// <summary>
    /// Max keeps the division finite before the viewport has a height.
    /// </summary>
    private float Aspect => (float)_viewport.Size.X / Math.Max(_viewport.Size.Y, 1);

    /// <summary>
    /// The camera sits on a sphere of radius _distance × _zoom around _center, in the direction
    /// AnamorphosisTuner.Direction gives for the yaw and pitch.
    /// </summary>
    private void PlaceCamera() =>
        _camera.LookAtFromPosition(_center + AnamorphosisTuner.Direction(_angles) * _distance * _zoom, _center, Vector3.Up);

    private void OnInput(InputEvent input)
    {
        if (!_active || InteractionState is ModelInteractionState.Uninitialized or ModelInteractionState.Loading or ModelInteractionState.Failed) return;
        switch (input)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown, Pressed: true } wheel:
                // WheelUp multiplies by 0.9, moving closer; WheelDown multiplies by 1.1, moving
                // away.
                _zoom = Mathf.Clamp(_zoom * (wheel.ButtonIndex == MouseButton.WheelUp ? 0.9f : 1.1f), 0.4f, 2.5f);
                PlaceCamera();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                if (button.Pressed) { _pressed = true; _dragTravel = 0f; }
                else if (_pressed) { _pressed = false; if (_dragTravel < ClickSlop) Pick(button.Position); }
                break;
            case InputEventMouseMotion motion when _pressed:
                _dragTravel += motion.Relative.Length();
                // Yaw is left unbounded, while pitch is held within ±1.45 rad so the camera never
                // reaches a pole.
                _angles = new Vector2(_angles.X - motion.Relative.X * 0.006f, Mathf.Clamp(_angles.Y + motion.Relative.Y * 0.006f, -1.45f, 1.45f));
                PlaceCamera();
                break;
            // Returning here skips AcceptEvent, so unhandled events keep propagating.
            default: return;
        }
        _input.AcceptEvent();
    }

    /// <summary>The prop drawn nearest the click (within 96 px of its centre): selected, then focused.</summary>
    private void Pick(Vector2 surfacePosition)
    {
        // UnprojectPosition gives viewport pixels, so the click is rescaled: an 800×600 surface
        // over a 1600×1200 viewport maps (100, 50) to (200, 100), and PickRadius is measured in
        // these viewport pixels.
        var scale = new Vector2(_viewport.Size.X, _viewport.Size.Y) / new Vector2(Math.Max(_input.Size.X, 1), Math.Max(_input.Size.Y, 1));
        var point = surfacePosition * scale;
        // Props behind the camera are dropped; of the rest, the one whose projected centre is
        // nearest the click and within the radius wins.
        var hit = _props
            .Select(prop => (prop.Key, Center: prop.Value.GlobalTransform * CalculateModelBounds(prop.Value).GetCenter()))
            .Where(prop => !_camera.IsPositionBehind(prop.Center))
            .Select(prop => (prop.Key, Distance: _camera.UnprojectPosition(prop.Center).DistanceTo(point)))
            .Where(prop => prop.Distance <= PickRadius)
            .OrderBy(prop => prop.Distance)
            .Select(prop => prop.Key)
            .FirstOrDefault();
        if (hit is null)
        {
            // A click on empty space leaves Selected for the overview, but leaves Focused as it
            // is.
            if (InteractionState == ModelInteractionState.Selected) TryReturnToOverview();
            return;
        }
        if (hit == SelectedPropId && InteractionState == ModelInteractionState.Selected)
        {
            var prop = _props[hit];
            var bounds = CalculateModelBounds(prop);
            _center = prop.GlobalTransform * bounds.GetCenter();
            // The wider 1.6 margin frames a focused prop more loosely than the overview's 1.15.
            _distance = CalculateCameraPlacement(bounds.Size, Aspect, 1.6f).Distance;
            _zoom = 1f;
            PlaceCamera();
            SetState(ModelInteractionState.Focused);
            return;
        }
        // Clicking the focused prop again does nothing; a different prop becomes Selected without
        // moving the camera.
        if (hit == SelectedPropId) return;
        SelectedPropId = hit;
        SetState(ModelInteractionState.Selected);
    }

    private void SetState(ModelInteractionState state)
    {
        InteractionState = state;
        InteractionStateChanged?.Invoke();
    }
}
