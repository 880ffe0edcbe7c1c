// Stand-in for the Godot engine (GodotSharp 4.4.1): canvas items and controls. Nothing is drawn;
// a control's rect follows its anchors and offsets in its parent control, its transform adds scale,
// rotation and pivot, and focus and GUI input follow the engine's rules. Containers lay out nothing.
namespace Godot;

public enum HorizontalAlignment { Left, Center, Right, Fill }
public enum VerticalAlignment { Top, Center, Bottom, Fill }

public partial class CanvasItem : Node
{
    private bool _visible = true;
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityChanged?.Invoke();
            if (!value && this is Control control && control.HasFocus()) control.ReleaseFocus();
        }
    }
    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public Material? Material { get; set; }
    public int ZIndex { get; set; }
    public event Action? VisibilityChanged;
    public virtual void _Draw() { }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public bool IsVisibleInTree()
    {
        for (Node? node = this; node != null; node = node.GetParent())
        {
            if (node is CanvasItem item && !item.Visible) return false;
            if (node is Window window && !window.Visible) return false;
        }
        return IsInsideTree();
    }
    public const long NotificationTransformChanged = 2000;
    /// <summary>
    /// Nothing draws here, so _Draw is never called; the engine calls it before the next frame is
    /// drawn.
    /// </summary>
    public void QueueRedraw() { }
    /// <summary>Nothing moves on its own in the stand-in, so no transform notification is sent.</summary>
    public void SetNotifyTransform(bool enable) { }
    /// <summary>
    /// Non-control items give the identity, and no canvas or viewport transform is applied; the
    /// engine includes both.
    /// </summary>
    public Transform2D GetGlobalTransformWithCanvas() => this is Control control ? control.GlobalTransform : Transform2D.Identity;
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }

    public new class SignalName : Node.SignalName
    {
    }
}

public partial class Control : CanvasItem
{
    public enum FocusModeEnum { None, Click, All }
    public enum MouseFilterEnum { Stop, Pass, Ignore }
    public enum CursorShape { Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden }
    public enum LayoutPreset { TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide, TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect }

    // As in the engine, each edge sits at its anchor's share of the parent control's size plus its
    // offset: _offsetPosition is (offset_left, offset_top), _offsetSize the offsets' span.
    private Vector2 _offsetPosition;
    private Vector2 _offsetSize;
    private readonly Dictionary<string, object> _themeOverrides = [];

    private Vector2 ParentSize => GetParent() is Control parent ? parent.Size : Vector2.Zero;
    private Vector2 AnchorBegin => new(AnchorLeft, AnchorTop);
    private Vector2 AnchorSpan => new(AnchorRight - AnchorLeft, AnchorBottom - AnchorTop);
    public Vector2 Position
    {
        get => _offsetPosition + AnchorBegin * ParentSize;
        set => _offsetPosition = value - AnchorBegin * ParentSize;
    }
    /// <summary>
    /// The size is not raised to GetCombinedMinimumSize here, while the engine keeps a control at
    /// least that big.
    /// </summary>
    public Vector2 Size
    {
        get => _offsetSize + AnchorSpan * ParentSize;
        set => SetOffsetSize(value - AnchorSpan * ParentSize);
    }
    private void SetOffsetSize(Vector2 offsetSize)
    {
        var before = Size;
        _offsetSize = offsetSize;
        if (Size != before) Resized?.Invoke();
    }
    public Vector2 Scale { get; set; } = Vector2.One;
    public float Rotation { get; set; }
    public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
    public Vector2 PivotOffset { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft
    {
        get => _offsetPosition.X;
        set { SetOffsetSize(new(OffsetRight - value, _offsetSize.Y)); _offsetPosition.X = value; }
    }
    public float OffsetTop
    {
        get => _offsetPosition.Y;
        set { SetOffsetSize(new(_offsetSize.X, OffsetBottom - value)); _offsetPosition.Y = value; }
    }
    public float OffsetRight { get => _offsetPosition.X + _offsetSize.X; set => SetOffsetSize(new(value - _offsetPosition.X, _offsetSize.Y)); }
    public float OffsetBottom { get => _offsetPosition.Y + _offsetSize.Y; set => SetOffsetSize(new(_offsetSize.X, value - _offsetPosition.Y)); }
    public FocusModeEnum FocusMode { get; set; }
    /// <summary>Stop by default, as in the engine; there TextureRect and containers pass, Label and NinePatchRect ignore.</summary>
    public MouseFilterEnum MouseFilter { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public NodePath FocusNext { get; set; } = new();
    public NodePath FocusPrevious { get; set; } = new();
    public bool ClipContents { get; set; }

    public Vector2 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => Position = ParentTransform.AffineInverse() * value;
    }

    /// <summary>As in the engine: the parent's transform, then the position, then rotation and scale about the pivot.</summary>
    internal Transform2D GlobalTransform
    {
        get
        {
            var local = new Transform2D(Rotation, Vector2.Zero);
            local.X *= Scale.X;
            local.Y *= Scale.Y;
            local.Origin = Position + PivotOffset - (local * PivotOffset);
            return ParentTransform * local;
        }
    }
    private Transform2D ParentTransform => GetParent() is Control parent ? parent.GlobalTransform : Transform2D.Identity;

    public event Action? Resized;
    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event GuiInputEventHandler? GuiInput;
    public delegate void GuiInputEventHandler(InputEvent @event);

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public virtual bool _HasPoint(Vector2 point) => new Rect2(Vector2.Zero, Size).HasPoint(point);
    public Rect2 GetGlobalRect() => new(GlobalPosition, GlobalTransform.Scale * Size);
    public Vector2 GetCombinedMinimumSize()
    {
        var minimum = _GetMinimumSize();
        return new(Math.Max(minimum.X, CustomMinimumSize.X), Math.Max(minimum.Y, CustomMinimumSize.Y));
    }
    /// <summary>
    /// Only FullRect changes anything, and keepOffsets is ignored; the engine sets anchors for
    /// every preset and, unless keepOffsets is true, the offsets too.
    /// </summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false) => ApplyPreset(preset);

    private void ApplyPreset(LayoutPreset preset)
    {
        if (preset != LayoutPreset.FullRect) return;
        AnchorLeft = AnchorTop = 0; AnchorRight = AnchorBottom = 1;
        if (GetParent() is Control parent) { Position = Vector2.Zero; Size = parent.Size; }
    }

    public bool HasFocus() => IsInsideTree() && GetViewport().FocusOwner == this;
    public void GrabFocus()
    {
        if (!IsInsideTree() || FocusMode == FocusModeEnum.None) return;
        var viewport = GetViewport();
        if (viewport.FocusOwner == this) return;
        var previous = viewport.FocusOwner;
        viewport.FocusOwner = this;
        previous?.FocusExited?.Invoke();
        FocusEntered?.Invoke();
    }
    public void ReleaseFocus()
    {
        if (!HasFocus()) return;
        GetViewport().FocusOwner = null;
        FocusExited?.Invoke();
    }
    public void AcceptEvent() { if (IsInsideTree()) GetViewport().SetInputAsHandled(); }

    internal void DeliverGuiInput(InputEvent @event)
    {
        _GuiInput(@event);
        GuiInput?.Invoke(@event);
    }

    internal void EmitMouseEntered() => MouseEntered?.Invoke();
    internal void EmitMouseExited() => MouseExited?.Invoke();

    public void AddThemeColorOverride(StringName name, Color color) => _themeOverrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _themeOverrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _themeOverrides["font_size/" + name] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _themeOverrides["stylebox/" + name] = stylebox;
    /// <summary>
    /// These getters look only at this control's own overrides and ignore themeType; the engine
    /// also searches parent controls' themes and the project theme before falling back to its
    /// default theme.
    /// </summary>
    public int GetThemeFontSize(StringName name, StringName? themeType = null) =>
        _themeOverrides.TryGetValue("font_size/" + name, out var value) ? (int)value : 16;
    public Font GetThemeFont(StringName name, StringName? themeType = null) =>
        _themeOverrides.TryGetValue("font/" + name, out var value) ? (Font)value : new Font();
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null) =>
        _themeOverrides.TryGetValue("stylebox/" + name, out var value) ? (StyleBox)value : new StyleBoxEmpty();

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName GuiInput = "GuiInput";
    }
}

public partial class Container : Control { public Container() => MouseFilter = MouseFilterEnum.Pass; }
public partial class ColorRect : Control { public Color Color { get; set; } = Colors.White; }
public partial class Panel : Control { }
public partial class SubViewportContainer : Container { public bool Stretch { get; set; } }

public partial class TextureRect : Control
{
    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;
    public enum ExpandModeEnum { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }
    public Texture2D? Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class NinePatchRect : Control
{
    public NinePatchRect() => MouseFilter = MouseFilterEnum.Ignore;
    public Texture2D? Texture { get; set; }
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public float VisibleRatio { get; set; } = 1f;
}

public partial class ScrollContainer : Container
{
    private readonly VScrollBar _vScrollBar = new();
    public int ScrollVertical { get => (int)_vScrollBar.Value; set => _vScrollBar.Value = value; }
    public VScrollBar GetVScrollBar() => _vScrollBar;
}

public partial class Range : Control
{
    private double _value;
    /// <summary>
    /// Setting MinValue or MaxValue leaves Value as it is here; the engine clamps the current value
    /// into the new range.
    /// </summary>
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;
    public double Page { get; set; }
    public double Value
    {
        get => _value;
        set
        {
            var clamped = Clamp(value);
            if (clamped == _value) return;
            _value = clamped;
            ValueChanged?.Invoke(_value);
        }
    }
    public event ValueChangedEventHandler? ValueChanged;
    public delegate void ValueChangedEventHandler(double value);
    public void SetValueNoSignal(double value) => _value = Clamp(value);
    private double Clamp(double value)
    {
        if (Step > 0) value = Math.Round((value - MinValue) / Step) * Step + MinValue;
        return Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue - Page));
    }

    public new class SignalName : Control.SignalName
    {
    }
}

public partial class ScrollBar : Range { }
public partial class VScrollBar : ScrollBar { }

public partial class BaseButton : Control
{
    private bool _buttonPressed;
    /// <summary>Buttons take focus by click and keyboard, as the engine's buttons do.</summary>
    public BaseButton() => FocusMode = FocusModeEnum.All;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public bool ButtonPressed
    {
        get => _buttonPressed;
        set
        {
            if (_buttonPressed == value) return;
            _buttonPressed = value;
            if (ToggleMode) { _Toggled(value); Toggled?.Invoke(value); }
        }
    }
    public event Action? Pressed;
    public event Action? ButtonDown;
    public event Action? ButtonUp;
    public event ToggledEventHandler? Toggled;
    public delegate void ToggledEventHandler(bool toggledOn);
    public virtual void _Pressed() { }
    public virtual void _Toggled(bool toggledOn) { }
    /// <summary>
    /// Always false here, as there is no pointer; the engine answers whether the mouse is over the
    /// button.
    /// </summary>
    public bool IsHovered() => false;
    public void SetPressedNoSignal(bool pressed) => _buttonPressed = pressed;

    /// <summary>
    /// A full click as the engine handles one: nothing when disabled, else the toggle flips (in
    /// toggle mode) and Pressed is raised (stand-in host use).
    /// </summary>
    public void Click()
    {
        if (Disabled) return;
        ButtonDown?.Invoke();
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        _Pressed();
        Pressed?.Invoke();
        ButtonUp?.Invoke();
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public partial class CheckButton : Button { public CheckButton() { ToggleMode = true; } }

public partial class TextureButton : BaseButton
{
    public Texture2D? TextureNormal { get; set; }
    public Texture2D? TexturePressed { get; set; }
    public Texture2D? TextureHover { get; set; }
    public Bitmap? TextureClickMask { get; set; }
}

public partial class OptionButton : Button
{
    private readonly List<(string Label, int Id)> _items = [];
    private int _selected = -1;
    public int Selected => _selected;
    public event ItemSelectedEventHandler? ItemSelected;
    public delegate void ItemSelectedEventHandler(long index);
    public void AddItem(string label, int id = -1) { _items.Add((label, id < 0 ? _items.Count : id)); if (_selected < 0) Select(0); }
    public void Select(int idx) { _selected = idx; Text = idx >= 0 && idx < _items.Count ? _items[idx].Label : ""; }

    /// <summary>The player picks an item, as the popup would (stand-in host use).</summary>
    public void Choose(int idx)
    {
        Select(idx);
        ItemSelected?.Invoke(idx);
    }
}

public partial class TextServer : GodotObject
{
    public enum AutowrapMode { Off, Arbitrary, Word, WordSmart }
    [Flags] public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16 }
    public enum Direction { Auto, Ltr, Rtl, Inherited }
    public enum Orientation { Horizontal, Vertical }
}

public partial class Font : Resource
{
    /// <summary>Measures text as a fixed-width font would: 0.6 of the size per character, 1.2 of it per line.</summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new(text.Length * fontSize * 0.6f, fontSize * 1.2f);
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
}
