using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Gameplay.Progress;

/// <summary>
/// Plays an animated image on a TextureRect. Bind shows any texture; an animated one also gets a
/// RuntimeGifPlayer child named "RuntimeGifPlayback" whose processing steps the frames, so a screen
/// pauses and resumes playback with SetProcess.
/// </summary>
public partial class RuntimeGifPlayer : Node
{
    private const string PlaybackName = "RuntimeGifPlayback";
    private RuntimeGifTexture _texture;

    public static void Bind(TextureRect target, Texture2D texture)
    {
        // A player left from an earlier texture leaves at once so the new one takes the name.
        if (target.GetNodeOrNull<RuntimeGifPlayer>(PlaybackName) is { } previous)
        {
            target.RemoveChild(previous);
            previous.QueueFree();
        }
        target.Texture = texture;
        if (texture is RuntimeGifTexture animated)
            target.AddChild(new RuntimeGifPlayer { Name = PlaybackName, _texture = animated });
    }

    public override void _Process(double delta) => _texture.Advance(delta);
}
