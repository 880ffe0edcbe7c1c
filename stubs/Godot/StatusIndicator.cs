// Stand-in for the Godot engine (GodotSharp 4.4.1): a status (tray) indicator node; it holds its
// icon, tooltip, menu path and visibility, and nothing is shown.
namespace Godot;

public partial class StatusIndicator : Node
{
    public Texture2D? Icon { get; set; }
    public string Tooltip { get; set; } = "";
    public NodePath Menu { get; set; } = "";
    public bool Visible { get; set; } = true;
}
