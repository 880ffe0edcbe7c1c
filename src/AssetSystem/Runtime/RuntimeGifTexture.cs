using System.IO.Compression;
using System.Text.Json;
using Godot;

namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// An animated image from a gifanim asset: a ZIP of PNG frames and animation.json, e.g.
/// {"loop": true, "frames": [{"file": "0001.png", "delay_ms": 40}]}. The texture shows the frame that
/// the played time reaches; a non-looping animation stops on its last frame and is then Finished.
/// </summary>
public partial class RuntimeGifTexture : ImageTexture
{
    private Image[] _frames = [];
    private double[] _delays = [];
    private bool _loop;
    private double _played;

    public int FrameIndex { get; private set; }
    public bool Finished { get; private set; }

    /// <summary>Throws InvalidOperationException when the archive lacks a frame or a positive delay.</summary>
    public static RuntimeGifTexture LoadFromFile(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        using var document = JsonDocument.Parse(Read(archive, "animation.json"));
        var frames = document.RootElement.GetProperty("frames").EnumerateArray().ToArray();
        if (frames.Length == 0) throw new InvalidOperationException("Animated image has no frames: " + path);
        var texture = new RuntimeGifTexture
        {
            _loop = document.RootElement.TryGetProperty("loop", out var loop) && loop.GetBoolean(),
            _frames = new Image[frames.Length],
            _delays = new double[frames.Length],
        };
        for (var index = 0; index < frames.Length; index++)
        {
            var image = new Image();
            if (image.LoadPngFromBuffer(Read(archive, frames[index].GetProperty("file").GetString()!)) != Error.Ok)
                throw new InvalidOperationException("Animated image frame is not a PNG: " + path);
            image.Convert(Image.Format.Rgba8);
            texture._frames[index] = image;
            texture._delays[index] = frames[index].GetProperty("delay_ms").GetInt32() / 1000.0;
            if (texture._delays[index] <= 0) throw new InvalidOperationException("Animated image frame delay must be positive: " + path);
        }
        texture.SetImage(texture._frames[0]);
        return texture;
    }

    /// <summary>Plays on by the given seconds; a looping animation wraps round.</summary>
    public void Advance(double seconds)
    {
        if (_frames.Length == 0 || Finished) return;
        var length = _delays.Sum();
        _played += Math.Max(0, seconds);
        if (_loop) _played %= length;
        else if (_played >= length) { _played = length; Finished = true; }
        var index = 0;
        for (var end = _delays[0]; index < _delays.Length - 1 && _played >= end;) end += _delays[++index];
        ShowFrame(index);
    }

    public void ResetPlayback()
    {
        _played = 0;
        Finished = false;
        if (_frames.Length > 0) ShowFrame(0);
    }

    /// <summary>Drops the decoded frames; the shown frame stays and playback stops.</summary>
    public void ReleaseFrames() => _frames = [];

    private void ShowFrame(int index)
    {
        if (index == FrameIndex) return;
        FrameIndex = index;
        Update(_frames[index]);
    }

    private static byte[] Read(ZipArchive archive, string name)
    {
        var entry = archive.GetEntry(name) ?? throw new InvalidOperationException("Animated image lacks " + name);
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
