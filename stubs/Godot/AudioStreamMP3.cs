// Stand-in for the Godot engine (GodotSharp 4.4.1): an MP3 stream holds its file's bytes; nothing is decoded.
namespace Godot;

public partial class AudioStreamMP3 : AudioStream
{
    public byte[] Data { get; set; } = [];
    public bool Loop { get; set; }

    /// <summary>Null when the file can't be read, as the engine logs and returns null.</summary>
    public static AudioStreamMP3? LoadFromFile(string path)
    {
        path = ProjectSettings.GlobalizePath(path);
        return System.IO.File.Exists(path) ? new AudioStreamMP3 { Data = System.IO.File.ReadAllBytes(path) } : null;
    }
}
