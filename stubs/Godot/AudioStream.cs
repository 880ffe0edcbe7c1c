// Stand-in for the Godot engine (GodotSharp 4.4.1): an audio stream; it plays nothing.
namespace Godot;

public partial class AudioStream : Resource { }
