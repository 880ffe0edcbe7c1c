/*
 * Checks RuntimeGifTexture playback against an archive built on the fly. Animation writes a zip
 * holding animation.json, with the loop flag and each frame's file and delay in milliseconds, plus
 * one PNG per frame, then loads it. The first test advances textures by hand; the second binds one
 * to a TextureRect and lets the scene tree drive it.
 */
using System.IO.Compression;
using System.Text.Json;
using Godot;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Progress;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Runtime;

public class RuntimeGifTextureTests
{
    private static RuntimeGifTexture Animation(TempDir dir, bool loop)
    {
        // The loop flag names the file (False.gifanim or True.gifanim), so both archives fit in
        // one TempDir.
        var path = Path.Combine(dir.Path, $"{loop}.gifanim");
        var frame = File.ReadAllBytes(ProjectSettings.GlobalizePath("res://tests/Runtime/pixels_3x2.png"));
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            var frames = new[] { 100, 200, 100 }.Select((delay, index) => new { file = $"{index}.png", delay_ms = delay }).ToArray();
            using (var json = zip.CreateEntry("animation.json").Open()) JsonSerializer.Serialize(json, new { loop, frames });
            foreach (var entry in frames) using (var png = zip.CreateEntry(entry.file).Open()) png.Write(frame);
        }
        return RuntimeGifTexture.LoadFromFile(path);
    }

    [Fact]
    public void FramesFollowTheirDelaysAndOnlyALoopWrapsRound()
    {
        using var dir = new TempDir();
        var once = Animation(dir, loop: false);
        var looping = Animation(dir, loop: true);

        // Delays of 100, 200 and 100 ms end the frames at 0.1, 0.3 and 0.4 s. So 0.15 s falls in
        // frame 1 and 0.35 s in frame 2. Past 0.4 s a one-shot stays finished on frame 2, while
        // 0.45 s wraps a loop to frame 0.
        once.Advance(0.15);
        Assert.Equal(1, once.FrameIndex);
        once.Advance(0.2);
        Assert.Equal((2, false), (once.FrameIndex, once.Finished));
        once.Advance(1);
        looping.Advance(0.45);

        Assert.Equal((2, true), (once.FrameIndex, once.Finished));
        Assert.Equal((0, false), (looping.FrameIndex, looping.Finished));
        once.ResetPlayback();
        Assert.Equal((0, false), (once.FrameIndex, once.Finished));
    }

    [Fact]
    public void BoundAnimationPlaysWhileItsPlaybackNodeProcesses()
    {
        using var dir = new TempDir();
        var tree = new SceneTree();
        var photo = new TextureRect();
        tree.Root.AddChild(photo);
        var texture = Animation(dir, loop: true);

        RuntimeGifPlayer.Bind(photo, texture);
        var player = photo.GetNodeOrNull<RuntimeGifPlayer>("RuntimeGifPlayback")!;
        tree.Step(0.15);
        // With processing off, the next 0.2 s step would otherwise reach frame 2 but leaves frame
        // 1, so frames advance only through the player node's process.
        player.SetProcess(false);
        tree.Step(0.2);

        Assert.Same(texture, photo.Texture);
        Assert.Equal(1, texture.FrameIndex);
    }
}
