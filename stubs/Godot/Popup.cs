// Stand-in for the Godot engine (GodotSharp 4.4.1): a popup window, hidden until shown.
namespace Godot;

public partial class Popup : Window
{
    public Popup() => Visible = false;
}
