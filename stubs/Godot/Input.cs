// Stand-in for the Godot engine (GodotSharp 4.4.1): input events and the Input singleton. The host
// builds events and hands them to SceneTree.PushInput.
namespace Godot;

/// <summary>
/// Godot's MouseButton also has Xbutton1 and Xbutton2, which are absent here.
/// </summary>
public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7 }

public enum Key : long
{
    None = 0,
    Special = 4194304,
    Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309, KpEnter = 4194310,
    Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Home = 4194317, End = 4194318,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, F1 = 4194332, F2 = 4194333, F3 = 4194334,
    F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343,
    Space = 32, Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79,
    P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
}

public partial class InputEvent : Resource
{
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;
    /// <summary>
    /// The exactMatch argument is ignored here, so modifiers are never compared, and actions come
    /// only from the fixed table in InputMap rather than from the project's input map as in Godot.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsPressed() && (allowEcho || !IsEcho()) && InputMap.Matches(this, action);
}

public partial class InputEventFromWindow : InputEvent { }
public partial class InputEventWithModifiers : InputEventFromWindow { }

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public MouseButton ButtonIndex { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventScreenTouch : InputEventFromWindow
{
    public int Index { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

public partial class InputEventScreenDrag : InputEventFromWindow
{
    public int Index { get; set; }
    public Vector2 Relative { get; set; }
}

public partial class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = new();
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
}

/// <summary>The engine's default UI actions, mapped to their keys.</summary>
public static class InputMap
{
    /// <summary>
    /// Only keyboard bindings of the default UI actions are listed; Godot's defaults also bind
    /// joypad buttons and axes, and project-defined actions never match here.
    /// </summary>
    private static readonly Dictionary<string, Key[]> Actions = new()
    {
        ["ui_accept"] = [Key.Enter, Key.KpEnter, Key.Space],
        ["ui_select"] = [Key.Space],
        ["ui_cancel"] = [Key.Escape],
        ["ui_left"] = [Key.Left],
        ["ui_right"] = [Key.Right],
        ["ui_up"] = [Key.Up],
        ["ui_down"] = [Key.Down],
        ["ui_page_up"] = [Key.Pageup],
        ["ui_page_down"] = [Key.Pagedown],
        ["ui_home"] = [Key.Home],
        ["ui_end"] = [Key.End],
    };

    internal static bool Matches(InputEvent @event, string action) => @event switch
    {
        InputEventAction named => named.Action == action,
        InputEventKey key => Actions.TryGetValue(action, out var keys) && keys.Contains(key.Keycode),
        _ => false,
    };
}
