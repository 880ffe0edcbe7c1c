// Stand-in for the Godot engine (GodotSharp 4.4.1): viewports and windows. A window is a node with
// a size and visibility; input reaches nodes in the engine's order (_Input, GUI, unhandled).
namespace Godot;

public partial class Viewport : Node
{
    public enum RenderInfo { ObjectsInFrame, PrimitivesInFrame, DrawCallsInFrame }
    public enum RenderInfoType { Visible, Shadow, Canvas }

    private bool _inputHandled;
    private Control? _hovered;
    internal Control? FocusOwner { get; set; }
    internal Vector2 MousePosition { get; set; }
    public bool GuiDisableInput { get; set; }

    public event Action? SizeChanged;
    protected void EmitSizeChanged() => SizeChanged?.Invoke();

    /// <summary>
    /// A plain viewport always reports 1920 by 1080 in this stub, whereas Godot gives the
    /// viewport's actual size.
    /// </summary>
    public virtual Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(1920, 1080));
    public Control? GuiGetFocusOwner() => FocusOwner;
    public Vector2 GetMousePosition() => MousePosition;
    public Transform2D GetFinalTransform() => Transform2D.Identity;
    public void SetInputAsHandled() => _inputHandled = true;
    public ViewportTexture GetTexture() => new();
    public int GetRenderInfo(RenderInfoType type, RenderInfo info) => 0;

    /// <summary>
    /// Delivers one event: _Input on every node (last first), then the GUI (the focused control for
    /// keys, the top control under the pointer for mouse events, up through its parents), then
    /// _ShortcutInput, _UnhandledKeyInput and _UnhandledInput, stopping once the event is handled.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _inputHandled = false;
        if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
        var nodes = SelfAndDescendants().Skip(1).Reverse().ToArray();
        foreach (var node in nodes)
        {
            if (_inputHandled) return;
            if (IsInstanceValid(node) && node.IsInsideTree() && node.CanProcess() && node.IsProcessingInput()) node._Input(@event);
        }
        if (_inputHandled) return;
        GuiInput(@event, nodes);
        // The three unhandled phases run node by node here, and _ShortcutInput gets every event
        // type; Godot runs each phase over the whole tree before the next and passes
        // _shortcut_input only key, shortcut and joypad button events.
        foreach (var node in nodes)
        {
            if (_inputHandled) return;
            if (!IsInstanceValid(node) || !node.IsInsideTree() || !node.CanProcess()) continue;
            node._ShortcutInput(@event);
            if (!_inputHandled && @event is InputEventKey) node._UnhandledKeyInput(@event);
            if (!_inputHandled && node.IsProcessingUnhandledInput()) node._UnhandledInput(@event);
        }
    }

    private void GuiInput(InputEvent @event, Node[] nodes)
    {
        if (GuiDisableInput) return;
        Control? target = null;
        if (@event is InputEventKey or InputEventAction) target = FocusOwner;
        else if (@event is InputEventMouse mouse)
        {
            target = nodes.OfType<Control>().FirstOrDefault(control =>
                control.IsVisibleInTree() && control.MouseFilter != Control.MouseFilterEnum.Ignore &&
                control._HasPoint(control.GetGlobalTransformWithCanvas().AffineInverse() * mouse.Position));
            if (@event is InputEventMouseMotion && target != _hovered)
            {
                _hovered?.EmitMouseExited();
                _hovered = target;
                target?.EmitMouseEntered();
            }
            if (@event is InputEventMouseButton { Pressed: true } && target?.FocusMode is Control.FocusModeEnum.Click or Control.FocusModeEnum.All)
                target.GrabFocus();
        }
        for (var control = target; control != null && !_inputHandled; control = control.GetParent() as Control)
        {
            if (!control.CanProcess()) break;
            control.DeliverGuiInput(@event is InputEventMouse pointer ? Local(pointer, control) : @event);
            if (control.MouseFilter == Control.MouseFilterEnum.Stop && @event is InputEventMouse) { SetInputAsHandled(); break; }
            // A parent whose filter is Ignore still gets the event here and ends the climb, unlike
            // Godot, which skips it and keeps passing the event up.
            if (@event is InputEventMouse && control.MouseFilter != Control.MouseFilterEnum.Pass) break;
        }
    }

    /// <summary>As in the engine, a control's GUI input has the pointer in the control's own coordinates.</summary>
    private static InputEventMouse Local(InputEventMouse pointer, Control control)
    {
        var local = (InputEventMouse)pointer.Duplicate();
        local.GlobalPosition = pointer.Position;
        local.Position = control.GetGlobalTransformWithCanvas().AffineInverse() * pointer.Position;
        return local;
    }

    public new class SignalName : Node.SignalName
    {
    }
}

public partial class Window : Viewport
{
    public enum ModeEnum { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }

    private bool _visible = true;
    private Vector2I _size = new(1920, 1080);
    private bool _focused;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityChanged?.Invoke();
        }
    }
    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            EmitSizeChanged();
        }
    }
    public Vector2I Position { get; set; }
    public ModeEnum Mode { get; set; }
    public bool Borderless { get; set; }
    public bool Transparent { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool Unresizable { get; set; }
    public int CurrentScreen { get; set; }
    public Vector2[] MousePassthroughPolygon { get; set; } = [];

    public event Action? VisibilityChanged;
    public event Action? CloseRequested;
    public event Action? FocusEntered;

    public override Rect2 GetVisibleRect() => new(Vector2.Zero, _size);
    public bool HasFocus() => _focused;
    public void GrabFocus()
    {
        if (_focused) return;
        _focused = true;
        FocusEntered?.Invoke();
    }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    /// <summary>
    /// This does nothing in this stub, whereas Godot starts an OS window drag.
    /// </summary>
    public void StartDrag() { }

    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName CloseRequested = "CloseRequested";
    }
}

public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
    public Vector2I Size { get; set; } = new(512, 512);
    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    public override Rect2 GetVisibleRect() => new(Vector2.Zero, Size);
}
