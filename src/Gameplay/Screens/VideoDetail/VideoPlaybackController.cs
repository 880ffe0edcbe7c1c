using System;
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

/// <summary>
/// Plays the signal's video on the Video screen: the play/pause control and its glyph, the progress
/// arc (seeks), the volume arc, and the controls that fade out while the video plays untouched.
/// </summary>
public sealed class VideoPlaybackController : IDisposable
{
    public const string PlayGlyphText = "▶";
    public const string PauseGlyphText = "❚❚";

    private readonly VideoStreamPlayer _player;
    private readonly Button _revealSurface;
    private readonly Label _playGlyph;
    private readonly Godot.Timer _hideTimer;
    // What the player asked for; Exit pauses the player without changing it, Enter restores it.
    private bool _wantsPlaying;
    private bool _active = true;
    private bool _resumeAfterDrag;
    private bool _disposed;

    public VideoPlaybackController(
        VideoStreamPlayer player,
        Button revealSurface,
        Button playbackControl,
        Label playGlyph,
        VideoArcSliderControl progress,
        VideoArcSliderControl volume,
        Godot.Timer hideTimer)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        _revealSurface = revealSurface ?? throw new ArgumentNullException(nameof(revealSurface));
        PlaybackButton = playbackControl ?? throw new ArgumentNullException(nameof(playbackControl));
        _playGlyph = playGlyph ?? throw new ArgumentNullException(nameof(playGlyph));
        ProgressSlider = progress ?? throw new ArgumentNullException(nameof(progress));
        VolumeSlider = volume ?? throw new ArgumentNullException(nameof(volume));
        _hideTimer = hideTimer ?? throw new ArgumentNullException(nameof(hideTimer));

        _hideTimer.OneShot = true;
        PlaybackButton.Pressed += TogglePlayback;
        _revealSurface.Pressed += RevealControls;
        _revealSurface.MouseEntered += RevealControls;
        PlaybackButton.FocusEntered += RevealControls;
        _hideTimer.Timeout += HideControls;
        _player.Finished += HandleFinished;
        ProgressSlider.ValueChanged += HandleProgressChanged;
        ProgressSlider.DragStarted += HandleProgressDragStarted;
        ProgressSlider.DragEnded += HandleProgressDragEnded;
        VolumeSlider.ValueChanged += HandleVolumeChanged;
    }

    /// <summary>Receives (event name, stream position in seconds) for play, pause, seek and the end.</summary>
    public Action<string, double>? Observe { get; set; }
    public Button PlaybackButton { get; }
    public VideoArcSliderControl ProgressSlider { get; }
    public VideoArcSliderControl VolumeSlider { get; }
    public double Duration { get; private set; }
    public bool IsLoaded { get; private set; }
    public bool IsPlaying => IsLoaded && _player.IsPlaying() && !_player.Paused;

    public void Load(VideoStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _player.Stream = stream;
        _player.Play();
        Duration = Math.Max(0, _player.GetStreamLength());
        // Step 0 lets the arcs hold any value their states snap to (the volume is 0..1).
        ProgressSlider.Step = 0;
        ProgressSlider.MinValue = 0;
        ProgressSlider.MaxValue = Duration;
        ProgressSlider.SetValueWithoutSignal(0);
        VolumeSlider.Step = 0;
        VolumeSlider.MinValue = 0;
        VolumeSlider.MaxValue = 1;
        VolumeSlider.SetValueWithoutSignal(_player.Volume);
        IsLoaded = true;
        _wantsPlaying = true;
        _player.Paused = !_active;
        Update();
        RevealControls();
    }

    /// <summary>Leaves the controls unusable after the video failed to load.</summary>
    public void Disable()
    {
        IsLoaded = false;
        _wantsPlaying = false;
        _player.Stop();
        PlaybackButton.Disabled = true;
        _revealSurface.Disabled = true;
        ProgressSlider.Editable = false;
        VolumeSlider.Editable = false;
        _hideTimer.Stop();
        _playGlyph.Text = PlayGlyphText;
    }

    /// <summary>Per frame: the progress arc and the glyph follow the player.</summary>
    public void Update()
    {
        if (!IsLoaded) return;
        // While the arc is dragged it shows the pointer, not the player.
        if (!ProgressSlider.IsDragging) ProgressSlider.SetValueWithoutSignal(_player.StreamPosition);
        _playGlyph.Text = IsPlaying ? PauseGlyphText : PlayGlyphText;
    }

    public void Enter()
    {
        _active = true;
        if (!IsLoaded) return;
        _player.Paused = !_wantsPlaying;
        RevealControls();
    }

    public void Exit()
    {
        _active = false;
        _hideTimer.Stop();
        if (IsLoaded) _player.Paused = true;
    }

    /// <summary>The export dialog covers the video, so the video's controls leave while it is open.</summary>
    public void SetExportVisible(bool visible)
    {
        _revealSurface.Visible = !visible;
        PlaybackButton.Visible = !visible;
        if (visible) _hideTimer.Stop();
        else RevealControls();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        PlaybackButton.Pressed -= TogglePlayback;
        _revealSurface.Pressed -= RevealControls;
        _revealSurface.MouseEntered -= RevealControls;
        PlaybackButton.FocusEntered -= RevealControls;
        _hideTimer.Timeout -= HideControls;
        _player.Finished -= HandleFinished;
        ProgressSlider.ValueChanged -= HandleProgressChanged;
        ProgressSlider.DragStarted -= HandleProgressDragStarted;
        ProgressSlider.DragEnded -= HandleProgressDragEnded;
        VolumeSlider.ValueChanged -= HandleVolumeChanged;
        if (GodotObject.IsInstanceValid(_hideTimer)) _hideTimer.Stop();
        if (GodotObject.IsInstanceValid(_player)) _player.Stop();
    }

    /// <summary>Seconds as "mm:ss"; e.g. 75.9 gives "01:15". Minutes go past 59 rather than adding hours.</summary>
    public static string FormatTime(double seconds)
    {
        var whole = double.IsFinite(seconds) ? (long)Math.Max(0, Math.Floor(seconds)) : 0;
        return $"{whole / 60:00}:{whole % 60:00}";
    }

    private void TogglePlayback()
    {
        if (!IsLoaded) return;
        if (!_player.IsPlaying())
        {
            // After the end, play starts the video again from the beginning.
            _player.Play();
            _player.Paused = false;
            _wantsPlaying = true;
        }
        else
        {
            _wantsPlaying = _player.Paused;
            _player.Paused = !_wantsPlaying;
        }
        Observe?.Invoke(_wantsPlaying ? "video_play" : "video_pause", _player.StreamPosition);
        Update();
        RevealControls();
    }

    private void RevealControls()
    {
        if (!IsLoaded) return;
        PlaybackButton.Modulate = new Color(PlaybackButton.Modulate, 1f);
        // Paused controls stay in view; playing ones fade once the timer runs out.
        if (_active && _wantsPlaying) _hideTimer.Start();
        else _hideTimer.Stop();
    }

    private void HideControls()
    {
        // A keyboard user on the control, or a paused video, keeps the controls.
        if (!IsPlaying || PlaybackButton.HasFocus()) return;
        PlaybackButton.Modulate = new Color(PlaybackButton.Modulate, 0f);
    }

    private void HandleFinished()
    {
        _wantsPlaying = false;
        Observe?.Invoke("video_complete", Duration);
        Update();
        RevealControls();
    }

    private void HandleProgressChanged(double value)
    {
        // A drag seeks once, when it ends; keys and clicks seek at once.
        if (ProgressSlider.IsDragging) return;
        Seek(value);
    }

    private void HandleProgressDragStarted()
    {
        _resumeAfterDrag = IsPlaying;
        if (IsLoaded) _player.Paused = true;
    }

    private void HandleProgressDragEnded(bool valueChanged)
    {
        if (valueChanged) Seek(ProgressSlider.Value);
        if (IsLoaded && _active) _player.Paused = !_resumeAfterDrag;
        _resumeAfterDrag = false;
    }

    private void Seek(double seconds)
    {
        if (!IsLoaded) return;
        _player.StreamPosition = seconds;
        Observe?.Invoke("video_seek", seconds);
        RevealControls();
    }

    private void HandleVolumeChanged(double value)
    {
        if (IsLoaded) _player.Volume = (float)value;
    }
}
