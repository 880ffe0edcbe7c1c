using System.Globalization;
using System.Text;
using Godot;

namespace MisaDex.Start;

/// <summary>
/// Runs a scene tree on the stand-in engine's clock and carries out typed commands, one a line:
///   press PATH            press a button (a path from the root window, e.g. Main/ReceiverShell/LinkButton)
///   choose PATH INDEX     pick an item of an option button
///   menu PATH ID          pick the item with that id in a popup menu (e.g. the tray's menu)
///   key NAME [NAME...]    press and release keys (Godot key names: Enter, Escape, Left, Space, A ...)
///   click X Y             a left click at a window position; two in a row at one place make a double-click
///   drag X1 Y1 X2 Y2      a left-button drag between two window positions
///   wheel X Y up|down     turn the mouse wheel one notch at a window position
///   wait SECONDS          let that much time pass, frame by frame
///   tree [PATH]           print the node tree: name, type, window position and size, visibility and text
///   quit                  close the game, as closing its window does
/// Each command is followed by one frame. The program ends when the game quits; at the quit command
/// or the end of input the game quits as the engine does when its window is closed.
/// </summary>
public sealed class StandInHost(SceneTree tree, TextWriter output)
{
    public const double FrameSeconds = 1.0 / 60.0;

    public void Run(TextReader input)
    {
        tree.Step(FrameSeconds);
        while (tree.ExitCode is null && input.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')) continue;
            output.WriteLine("> " + line.Trim());
            try
            {
                if (!Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries))) break;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or FormatException or IndexOutOfRangeException)
            {
                output.WriteLine("error: " + exception.Message);
            }
            tree.Step(FrameSeconds);
        }
        if (tree.ExitCode is { } code) output.WriteLine($"The game quit with code {code}.");
        else
        {
            tree.Quit();
            tree.Step(FrameSeconds);
        }
    }

    private bool Execute(string[] words)
    {
        switch (words[0].ToLowerInvariant())
        {
            case "press":
                var button = Find<BaseButton>(words[1]);
                if (button.Disabled || !button.IsVisibleInTree()) output.WriteLine($"{words[1]} is {(button.Disabled ? "disabled" : "hidden")}; nothing happens.");
                else button.Click();
                break;
            case "choose":
                Find<OptionButton>(words[1]).Choose(int.Parse(words[2], CultureInfo.InvariantCulture));
                break;
            case "menu":
                Find<PopupMenu>(words[1]).EmitSignal(PopupMenu.SignalName.IdPressed, long.Parse(words[2], CultureInfo.InvariantCulture));
                break;
            case "key":
                foreach (var name in words.Skip(1))
                {
                    var key = Enum.Parse<Key>(name, ignoreCase: true);
                    tree.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
                    tree.PushInput(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
                }
                break;
            case "click":
                var at = Point(words, 1);
                PushButton(MouseButton.Left, true, at);
                PushButton(MouseButton.Left, false, at);
                break;
            case "drag":
                Drag(Point(words, 1), Point(words, 3));
                break;
            case "wheel":
                var over = Point(words, 1);
                var notch = words[3].ToLowerInvariant() switch
                {
                    "up" => MouseButton.WheelUp,
                    "down" => MouseButton.WheelDown,
                    _ => throw new ArgumentException("the wheel turns up or down"),
                };
                PushButton(notch, true, over);
                PushButton(notch, false, over);
                break;
            case "wait":
                Wait(double.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "tree":
                Print(words.Length > 1 ? Find<Node>(words[1]) : tree.Root, 0);
                break;
            case "quit":
                return false;
            default:
                output.WriteLine($"error: unknown command {words[0]}");
                break;
        }
        return true;
    }

    /// <summary>
    /// Steps frames until the time has passed. Work that an await resumes through the thread pool
    /// gets a moment of real time every tenth of a second, as it would between the engine's frames.
    /// </summary>
    private void Wait(double seconds)
    {
        for (var frame = 1; frame * FrameSeconds <= seconds + 1e-9; frame++)
        {
            if (frame % 6 == 0) Thread.Sleep(1);
            tree.Step(FrameSeconds);
        }
    }

    private void Drag(Vector2 from, Vector2 to)
    {
        PushButton(MouseButton.Left, true, from);
        const int steps = 8;
        var previous = from;
        for (var i = 1; i <= steps; i++)
        {
            var next = from.Lerp(to, i / (float)steps);
            tree.PushInput(new InputEventMouseMotion { Position = next, GlobalPosition = next, Relative = next - previous });
            previous = next;
            tree.Step(FrameSeconds);
        }
        PushButton(MouseButton.Left, false, to);
    }

    private void PushButton(MouseButton button, bool pressed, Vector2 at) =>
        tree.PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at });

    private static Vector2 Point(string[] words, int index) => new(
        float.Parse(words[index], CultureInfo.InvariantCulture), float.Parse(words[index + 1], CultureInfo.InvariantCulture));

    private T Find<T>(string path) where T : class =>
        tree.Root.GetNodeOrNull<Node>(path.TrimStart('/')) switch
        {
            T found => found,
            null => throw new ArgumentException($"no node at {path}"),
            var other => throw new ArgumentException($"{path} is a {other.GetType().Name}, not a {typeof(T).Name}"),
        };

    private void Print(Node node, int depth)
    {
        var line = new StringBuilder().Append(' ', depth * 2).Append(node.Name).Append(" (").Append(node.GetType().Name).Append(')');
        var visible = node switch
        {
            CanvasItem item => item.Visible,
            Node3D spatial => spatial.Visible,
            Window window => window.Visible,
            _ => (bool?)null,
        };
        if (node is Control { Size: { X: > 0, Y: > 0 } } control)
            line.Append(CultureInfo.InvariantCulture, $" at ({control.GlobalPosition.X:0}, {control.GlobalPosition.Y:0}) size ({control.Size.X:0}, {control.Size.Y:0})");
        if (visible == false) line.Append(" hidden");
        if (node is BaseButton { Disabled: true }) line.Append(" disabled");
        var text = node switch { Label label => label.Text, Button button => button.Text, _ => "" };
        if (!string.IsNullOrEmpty(text)) line.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
        output.WriteLine(line.ToString());
        foreach (var child in node.GetChildren()) Print(child, depth + 1);
    }
}
