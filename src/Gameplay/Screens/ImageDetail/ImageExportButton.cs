/*
 * Forwards activation of this texture button to listeners by raising ActionRequested with the
 * ImageExportAction chosen in the inspector.
 */
using System;
using MisaDex.Gameplay.Screens.Common;
using Godot;

namespace MisaDex.Gameplay.Screens.ImageDetail;

public partial class ImageExportButton : AssetTextureButtonBase {
    [Export] public ImageExportAction Action { get; set; }

    public event Action<ImageExportAction>? ActionRequested;

    protected override void OnActivated() {
        ActionRequested?.Invoke(Action);
    }
}
