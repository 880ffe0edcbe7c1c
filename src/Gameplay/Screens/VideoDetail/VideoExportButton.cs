/*
 * Raises ActionRequested with the button's exported VideoExportAction each time the base class
 * activates it.
 */
using System;
using MisaDex.Gameplay.Screens.Common;
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

public partial class VideoExportButton : AssetTextureButtonBase {
    [Export] public VideoExportAction Action { get; set; }

    public event Action<VideoExportAction>? ActionRequested;

    protected override void OnActivated() {
        ActionRequested?.Invoke(Action);
    }
}
