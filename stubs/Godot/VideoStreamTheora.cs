// Stand-in for the Godot engine (GodotSharp 4.4.1): an Ogg Theora video stream; nothing is decoded.
namespace Godot;

public partial class VideoStreamTheora : VideoStream { }
