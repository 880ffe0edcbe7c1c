using System;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Gameplay.Screens.Main;

/// <summary>One of the Main screen's five menu buttons; MainScreenMotionController animates it.</summary>
public partial class MainScreenButton : AssetTextureButtonBase
{
    public event Action? Activated;

    protected override void OnActivated() => Activated?.Invoke();
}
