// Stand-in for the Godot engine (GodotSharp 4.4.1): the video stream player. Nothing is
// decoded and the stand-in knows no stream length, so a started video ends on the next frame.
namespace Godot;

public partial class VideoStreamPlayer : Control
{
    private bool _playing;
    public VideoStream? Stream { get; set; }
    public bool Paused { get; set; }
    public float VolumeDb { get; set; }
    /// <summary>Nothing is decoded, so there is no frame.</summary>
    public Texture2D? GetVideoTexture() => null;
    public event Action? Finished;

    public void Play() => _playing = Stream != null;
    public void Stop() => _playing = false;
    public bool IsPlaying() => _playing;

    internal override void InternalProcess(double delta)
    {
        if (!_playing || Paused) return;
        _playing = false;
        Finished?.Invoke();
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Finished = "Finished";
    }
}
