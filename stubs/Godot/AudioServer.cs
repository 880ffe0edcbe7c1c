// Stand-in for the Godot engine (GodotSharp 4.4.1): the audio buses, kept by name with their
// volume, mute state and effects; nothing is mixed.
namespace Godot;

public static class AudioServer
{
    private sealed record Bus(string Name) { public string Name { get; set; } = Name; public bool Mute; public float VolumeDb; public string Send = ""; public List<AudioEffect> Effects = []; }
    private static readonly List<Bus> Buses = [new("Master")];
    public static int BusCount => Buses.Count;
    /// <summary>
    /// Every added bus is named New Bus here, so after two additions GetBusIndex finds only the
    /// first; the engine numbers repeats as New Bus 2 and on.
    /// </summary>
    public static void AddBus(int atPosition = -1) => Buses.Insert(atPosition < 0 ? Buses.Count : atPosition, new Bus("New Bus"));
    public static void RemoveBus(int index) => Buses.RemoveAt(index);
    public static int GetBusIndex(StringName busName) => Buses.FindIndex(bus => bus.Name == busName);
    public static void SetBusName(int busIdx, string name) => Buses[busIdx].Name = name;
    public static void SetBusSend(int busIdx, StringName send) => Buses[busIdx].Send = send;
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx].VolumeDb = volumeDb;
    public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx].Mute = enable;
    /// <summary>
    /// atPosition is ignored and the effect always goes last; the engine inserts it at that
    /// position.
    /// </summary>
    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1) => Buses[busIdx].Effects.Add(effect);
}

public partial class AudioEffect : Resource { }

public partial class AudioEffectReverb : AudioEffect
{
    public float PredelayMsec { get; set; } = 150;
    public float PredelayFeedback { get; set; } = 0.4f;
    public float RoomSize { get; set; } = 0.8f;
    public float Damping { get; set; } = 0.5f;
    public float Spread { get; set; } = 1;
    public float Hipass { get; set; }
    public float Dry { get; set; } = 1;
    public float Wet { get; set; } = 0.5f;
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum { Format8Bits, Format16Bits, ImaAdpcm, Qoa }
    public enum LoopModeEnum { Disabled, Forward, PingPong, Backward }
    public FormatEnum Format { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int LoopEnd { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public byte[] Data { get; set; } = [];

    /// <summary>A PCM WAV file's format and samples; null when the file can't be read as one, as the engine logs and returns null.</summary>
    public static AudioStreamWav? LoadFromFile(string path)
    {
        path = ProjectSettings.GlobalizePath(path);
        var bytes = System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : [];
        if (bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") return null;
        AudioStreamWav? stream = null;
        for (var at = 12; at + 8 <= bytes.Length; at += 8 + (BitConverter.ToInt32(bytes, at + 4) + 1) / 2 * 2)
        {
            var (id, size) = (System.Text.Encoding.ASCII.GetString(bytes, at, 4), Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8));
            if (id == "fmt " && size >= 16)
                stream = new AudioStreamWav { Stereo = bytes[at + 10] == 2, MixRate = BitConverter.ToInt32(bytes, at + 12), Format = bytes[at + 22] == 8 ? FormatEnum.Format8Bits : FormatEnum.Format16Bits };
            else if (id == "data" && stream != null)
            {
                stream.Data = bytes[(at + 8)..(at + 8 + size)];
                return stream;
            }
        }
        return null;
    }
}

public static class RenderingServer
{
    /// <summary>Nothing is drawn, so the event is never raised.</summary>
    public static event Action? FramePostDraw { add { } remove { } }
}
