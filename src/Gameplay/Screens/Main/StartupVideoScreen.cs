using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Telemetry;
using Godot;

namespace MisaDex.Gameplay.Screens.Main;

/// <summary>
/// The opening: plays the welcome transmission once in the full-screen host, then raises Completed.
/// The surface shell's Back skips it; a video that cannot load completes it at once, so the
/// opening never holds the player.
/// </summary>
public partial class StartupVideoScreen : Control
{
    private VideoStreamPlayer _player = null!;
    private ReceiverSurfaceShell _shell = null!;
    private bool _completed;

    [Export] public string VideoAssetKey { get; set; } = "video.system.welcome_intro";

    public BetaTelemetry Telemetry { get; set; } = BetaTelemetry.Disabled;

    public event Action? Completed;

    public override void _Ready()
    {
        _player = GetNode<VideoStreamPlayer>("VideoPlayer");
        _shell = GetNode<ReceiverSurfaceShell>("SurfaceShell");
        _player.Finished += HandleFinished;
        _shell.BackRequested += Skip;
    }

    public override void _ExitTree()
    {
        if (_player is null) return;
        _player.Finished -= HandleFinished;
        _shell.BackRequested -= Skip;
    }

    /// <summary>Plays the opening from its start (again after Exit, while it has not completed).</summary>
    public void Enter()
    {
        if (_completed) return;
        Visible = true;
        try
        {
            _player.Stream ??= AssetRegistry.Instance.Load<VideoStream>(VideoAssetKey);
        }
        catch (Exception exception)
        {
            GD.PushWarning($"Opening video unavailable: {exception.Message}");
            Complete("unavailable");
            return;
        }
        _player.Stop();
        _player.Play();
    }

    public void Exit()
    {
        if (_player is not null && IsInstanceValid(_player)) _player.Stop();
    }

    private void Skip()
    {
        if (_player.IsPlaying()) Complete("skipped");
    }

    private void HandleFinished() => Complete("completed");

    private void Complete(string result)
    {
        if (_completed) return;
        _completed = true;
        _player.Stop();
        Telemetry.Record("opening_result", "Opening", VideoAssetKey, result);
        Completed?.Invoke();
    }
}
