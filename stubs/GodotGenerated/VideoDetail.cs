// What Godot's source generator writes for the Video screen's [Signal]s (stand-in build only).
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

public partial class VideoArcSliderControl
{
    public event DragStartedEventHandler? DragStarted;
    public event DragEndedEventHandler? DragEnded;

    public new class SignalName : Godot.Range.SignalName
    {
        public static readonly StringName DragStarted = "DragStarted";
        public static readonly StringName DragEnded = "DragEnded";
    }
}
