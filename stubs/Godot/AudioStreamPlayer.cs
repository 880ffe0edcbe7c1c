// Stand-in for the Godot engine (GodotSharp 4.4.1): the audio stream player. Nothing is
// heard; a player only keeps its stream and whether it is playing.
namespace Godot;

public partial class AudioStreamPlayer : Node
{
    public AudioStream? Stream { get; set; }
    public bool Playing { get; private set; }
    public float VolumeDb { get; set; }
    public StringName Bus { get; set; } = "Master";
    public int MaxPolyphony { get; set; } = 1;
    public bool StreamPaused { get; set; }
    public event Action? Finished;

    public void Play(float fromPosition = 0f) => Playing = Stream != null;
    public void Stop() => Playing = false;
}
