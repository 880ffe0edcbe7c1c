using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>A button of the receiver surface shell (Back, Ring, Dock); screens may fetch it as a plain Button.</summary>
public partial class ShellActionButton : Button
{
}
