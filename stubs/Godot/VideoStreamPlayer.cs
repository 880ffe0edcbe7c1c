// Stand-in for the Godot engine (GodotSharp 4.4.1): the video stream player. Nothing is decoded or
// drawn; a playing stream's position runs on the stand-in frame clock, and every stream is
// StandInLength seconds long.
namespace Godot;

public partial class VideoStreamPlayer : Control
{
    /// <summary>The length the stand-in gives every stream, in seconds (stand-in only).</summary>
    public const double StandInLength = 30.0;

    private VideoStream? _stream;
    private double _position;
    private bool _playing;

    public VideoStream? Stream
    {
        get => _stream;
        set { _stream = value; Stop(); }
    }
    public bool Paused { get; set; }
    public bool Loop { get; set; }
    public float Volume { get; set; } = 1f;
    public double StreamPosition
    {
        get => _position;
        set => _position = Math.Clamp(value, 0, GetStreamLength());
    }

    public float VolumeDb { get; set; }
    /// <summary>Nothing is decoded, so there is no frame.</summary>
    public Texture2D? GetVideoTexture() => null;
    public event Action? Finished;

    public void Play()
    {
        if (_stream == null) return;
        _position = 0;
        _playing = true;
    }
    public void Stop()
    {
        _playing = false;
        Paused = false;
        _position = 0;
    }
    public bool IsPlaying() => _playing;
    public double GetStreamLength() => _stream == null ? 0 : StandInLength;

    internal override void InternalProcess(double delta)
    {
        if (!_playing || Paused) return;
        _position += delta;
        // Frame times add up with rounding, so the end counts within a microsecond.
        if (_position < GetStreamLength() - 1e-6) return;
        if (Loop) { _position = 0; return; }
        _position = GetStreamLength();
        _playing = false;
        Finished?.Invoke();
    }
}
