using System;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>The capture button (node SnapshotButton): asks to collect the focused prop.</summary>
public partial class ModelSnapshotButton : AssetTextureButtonBase
{
    public const string DefaultAssetKey = "ui.screen.model.button.snapshot.default";

    public ModelSnapshotButton() => AssetKey = DefaultAssetKey;

    public event Action? SnapshotRequested;

    protected override void OnActivated() => SnapshotRequested?.Invoke();
}
