// Stand-in for the Godot engine (GodotSharp 4.4.1): a video stream names its file and plays nothing.
namespace Godot;

public partial class VideoStream : Resource
{
    public string File { get; set; } = "";
}
