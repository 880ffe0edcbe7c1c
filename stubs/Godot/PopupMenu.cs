// Stand-in for the Godot engine (GodotSharp 4.4.1): a popup menu holds its items; a press reaches
// IdPressed through EmitSignal, as the engine's menu would send it.
namespace Godot;

public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);

    private readonly List<(string Label, int Id)> _items = [];

    public event IdPressedEventHandler? IdPressed;

    public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add((label, id < 0 ? _items.Count : id));

    public new class SignalName : Popup.SignalName
    {
        public static readonly StringName IdPressed = "IdPressed";
    }
}
