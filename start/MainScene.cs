using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Start;

/// <summary>
/// The main scene as the engine loads it: MainFlowController as the root, filling a window of the
/// 2560×1440 design size, with the full-window screen host and the RuntimeContent and
/// DesktopWindowCoordinator nodes the scene holds. Its other nodes are created as the code looks
/// them up. <paramref name="configure"/> runs before the root enters the tree.
/// </summary>
public static class MainScene
{
    public static MainFlowController Start(SceneTree tree, Action<MainFlowController>? configure = null)
    {
        tree.Root.Size = new Vector2I((int)ScaledDesignScreenHost.DesignSize.X, (int)ScaledDesignScreenHost.DesignSize.Y);
        var main = new MainFlowController { Name = "Main", Size = ScaledDesignScreenHost.DesignSize };
        main.AddChild(new ScaledDesignScreenHost { Name = "FullScreenHost", Size = ScaledDesignScreenHost.DesignSize });
        main.AddChild(new RuntimeContentController { Name = "RuntimeContent" });
        main.AddChild(new DesktopWindowCoordinator { Name = "DesktopWindowCoordinator" });
        configure?.Invoke(main);
        tree.Root.AddChild(main);
        return main;
    }
}
