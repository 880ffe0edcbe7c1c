using System;
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// A texture button whose art comes from the runtime assets: AssetKey is the normal state; a key
/// ending in ".default" also has an ".active" state (pressed and hovered), when the release holds
/// one. On any load failure the button keeps no textures.
/// </summary>
public abstract partial class AssetTextureButtonBase : TextureButton
{
    private const string DefaultSuffix = ".default";
    private bool _texturesPrepared;

    [Export] public string AssetKey { get; set; } = string.Empty;

    public override void _EnterTree()
    {
        // Textures are built once, on the first entry into the tree.
        if (_texturesPrepared) return;
        _texturesPrepared = true;
        if (string.IsNullOrWhiteSpace(AssetKey)) return;
        try
        {
            Texture2D? normal = AssetRegistry.Instance.Load<Texture2D>(AssetKey);
            Texture2D? active = LoadActive();
            PrepareTextures(ref normal, ref active);
            TextureNormal = normal;
            TexturePressed = active;
            TextureHover = active;
        }
        catch (Exception exception)
        {
            TextureNormal = TexturePressed = TextureHover = null;
            GD.PushError($"Unable to load button art {AssetKey}: {exception.Message}");
        }
    }

    public override void _Pressed() => OnActivated();

    /// <summary>Adjusts the loaded states before they are applied; active may be null.</summary>
    protected virtual void PrepareTextures(ref Texture2D? normal, ref Texture2D? active)
    {
    }

    /// <summary>Runs when the button is pressed (click or accept).</summary>
    protected virtual void OnActivated()
    {
    }

    private Texture2D? LoadActive()
    {
        if (!AssetKey.EndsWith(DefaultSuffix, StringComparison.Ordinal)) return null;
        var activeKey = AssetKey[..^DefaultSuffix.Length] + ".active";
        try
        {
            return AssetRegistry.Instance.Load<Texture2D>(activeKey);
        }
        catch (InvalidOperationException error) when (error.Message == "Asset key is not ready: " + activeKey)
        {
            return null;
        }
    }
}
