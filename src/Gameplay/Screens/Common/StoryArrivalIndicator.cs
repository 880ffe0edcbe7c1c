/*
 * Draws a status light inside a circular socket, using steady blue, breathing green or off
 * artwork, and plays a one-shot blue turn-on or turn-off clip when the pending-story flag flips.
 * Artwork is held only while the control is in the tree, visible in a visible window and not
 * suspended; otherwise it is released. UpdateAnimation is the shared entry point for _Ready, both
 * visibility events and the setters. _Process advances GIF frames and replaces a finished
 * transition clip with the stable artwork for the current state.
 */
using System;
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

public partial class StoryArrivalIndicator : Control
{
    internal const string Blue = "ui.indicator.blue.steady";
    internal const string BlueOn = "ui.indicator.blue.turn.on";
    internal const string BlueOff = "ui.indicator.blue.turn.off";
    internal const string Green = "ui.indicator.green.breathing";
    internal const string Off = "ui.indicator.off";

    [Export]
    public Vector2 LensCenter { get; set; } = new(301.6f, 179.8f);

    [Export]
    public float SocketRadius { get; set; } = 32;

    public bool HasPendingStory { get; private set; }
    internal string CurrentAssetKey { get; private set; }
    /// <summary>
    /// Reports -1 when there is no artwork or the artwork is not a GIF.
    /// </summary>
    internal int CurrentFrame => (_texture as RuntimeGifTexture)?.FrameIndex ?? -1;

    internal Func<string, Texture2D> TextureLoader { get; set; } = key =>
        AssetRegistry.Instance.Load<Texture2D>(key);

    internal Action<string> ErrorReporter { get; set; } = message => GD.PushWarning(message);
    private Window _window;
    private Texture2D _texture;
    private bool _animationSuspended;
    private bool _mirrored;
    /// <summary>
    /// If any of these conditions turns false, UpdateAnimation releases the artwork.
    /// </summary>
    private bool CanAnimate =>
        IsInsideTree() && !_animationSuspended && IsVisibleInTree() && _window?.Visible == true;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _window = GetWindow();
        VisibilityChanged += UpdateAnimation;
        _window.VisibilityChanged += UpdateAnimation;
        UpdateAnimation();
    }

    public void SetPendingStory(bool pending)
    {
        var changed = HasPendingStory != pending;
        HasPendingStory = pending;
        // A transition clip plays only while artwork is already showing: true plays BlueOff and
        // false plays BlueOn. If the clip cannot load, the stable artwork for the new state is
        // loaded instead.
        if (changed && CanAnimate && _texture != null &&
            !LoadArtwork(pending ? BlueOff : BlueOn))
            LoadStableArtwork();
        UpdateAnimation();
    }

    public void SetAnimationSuspended(bool suspended)
    {
        _animationSuspended = suspended;
        UpdateAnimation();
    }

    public void ConfigureLayout(Vector2 center, float radius, bool mirrored = false)
    {
        LensCenter = center;
        SocketRadius = radius;
        _mirrored = mirrored;
        QueueRedraw();
    }

    private void UpdateAnimation()
    {
        if (!CanAnimate)
        {
            SetProcess(false);
            ReleaseArtwork();
            QueueRedraw();
            return;
        }
        if (_texture == null) LoadStableArtwork();
        SetProcess(_texture is RuntimeGifTexture);
        QueueRedraw();
    }

    private void LoadStableArtwork()
    {
        // Falls back to Off when the stable artwork for the current state cannot be loaded.
        if (!LoadArtwork(HasPendingStory ? Green : Blue)) LoadArtwork(Off);
    }

    private bool LoadArtwork(string key)
    {
        ReleaseArtwork();
        try
        {
            _texture = TextureLoader(key);
            CurrentAssetKey = key;
            // Green is advanced to absolute engine seconds rather than starting at frame zero, so
            // its breathing phase follows the clock.
            if (key == Green && _texture is RuntimeGifTexture gif)
                gif.Advance(Time.GetTicksMsec() / 1000.0);
            return _texture != null;
        }
        catch (InvalidOperationException error)
            when (error.Message == $"Asset key is not ready: {key}")
        {
            return false;
        }
        catch (Exception error)
        {
            ErrorReporter($"Unable to load {key}: {error.Message}");
            return false;
        }
    }

    public override void _Process(double delta)
    {
        if (!CanAnimate || _texture is not RuntimeGifTexture gif) return;
        var previousFrame = gif.FrameIndex;
        if (CurrentAssetKey == Green)
        {
            // Resetting and then advancing to absolute time keeps green on the engine clock
            // instead of accumulating delta.
            gif.ResetPlayback();
            gif.Advance(Time.GetTicksMsec() / 1000.0);
        }
        else
        {
            gif.Advance(delta);
        }
        // After a transition clip ends, processing stays on only if the replacement stable artwork
        // is also a GIF.
        if (gif.Finished && CurrentAssetKey is BlueOn or BlueOff)
        {
            LoadStableArtwork();
            SetProcess(_texture is RuntimeGifTexture);
            QueueRedraw();
        }
        else if (previousFrame != gif.FrameIndex)
            QueueRedraw();
    }

    public override void _Draw()
    {
        if (_texture == null || SocketRadius <= 0) return;
        // For example, a radius of 32 gives 32 * 768 / 220 ≈ 111.7, which is drawn as a square
        // centred on LensCenter.
        var size = SocketRadius * 768 / 220;
        var rect = new Rect2(LensCenter - Vector2.One * size / 2, Vector2.One * size);
        if (_mirrored) rect.Size = new Vector2(-size, size);
        DrawTextureRect(_texture, rect, false);
    }

    private void ReleaseArtwork()
    {
        // Only GIF textures have their frames released and are disposed; other textures are just
        // dropped.
        if (_texture is RuntimeGifTexture gif)
        {
            gif.ReleaseFrames();
            gif.Dispose();
        }
        _texture = null;
        CurrentAssetKey = null;
    }

    public override void _ExitTree()
    {
        VisibilityChanged -= UpdateAnimation;
        if (_window != null) _window.VisibilityChanged -= UpdateAnimation;
        SetProcess(false);
        ReleaseArtwork();
        _window = null;
        // _Ready subscribes again and reloads the artwork when the indicator is added back.
        RequestReady();
    }
}
