using Godot;
using MisaDex.Gameplay.App;

namespace MisaDex.Start;

/// <summary>
/// The main scene as the engine loads it: MainFlowController as the root, with the RuntimeContent
/// and DesktopWindowCoordinator nodes the scene holds. Its other nodes are created as the code
/// looks them up. <paramref name="configure"/> runs before the root enters the tree.
/// </summary>
public static class MainScene
{
    public static MainFlowController Start(SceneTree tree, Action<MainFlowController>? configure = null, bool withRuntimeContent = true)
    {
        var main = new MainFlowController { Name = "Main" };
        if (withRuntimeContent) main.AddChild(new RuntimeContentController { Name = "RuntimeContent" });
        main.AddChild(new DesktopWindowCoordinator { Name = "DesktopWindowCoordinator" });
        configure?.Invoke(main);
        tree.Root.AddChild(main);
        return main;
    }
}
