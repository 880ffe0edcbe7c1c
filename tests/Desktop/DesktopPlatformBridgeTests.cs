/*
 * Drives the desktop platform bridge on a headless scene tree. The tree's root window serves as
 * the main window and a child Window named WidgetWindow serves as the widget. The tests cover the
 * tray status indicator's menu, showing and hiding windows by id, and placing the widget inside
 * its screen's usable area.
 */
using Godot;
using MisaDex.Infrastructure.Platform;

namespace MisaDex.Tests.Desktop;

public sealed class DesktopPlatformBridgeTests
{
    private readonly SceneTree _tree = new();
    private readonly Window _widget = new() { Name = "WidgetWindow" };
    private readonly Node _host = new() { Name = "Host" };
    private readonly DesktopPlatformBridge _bridge;

    public DesktopPlatformBridgeTests()
    {
        // The bridge gets the host, under which it adds its StatusIndicator node, the root as the
        // main window, and the widget.
        _tree.Root.AddChild(_host);
        _tree.Root.AddChild(_widget);
        _bridge = new DesktopPlatformBridge(_host, _tree.Root, _widget);
    }

    [Fact]
    public void TrayMenuSendsEachActionAndQuitEndsTheTree()
    {
        var actions = new List<DesktopStatusIndicatorAction>();
        Assert.True(_bridge.TryConfigureStatusIndicator(new ImageTexture(), actions.Add));
        var indicator = _host.GetNode<StatusIndicator>("StatusIndicator");
        var menu = indicator.GetNode<PopupMenu>(indicator.Menu);
        // Emits IdPressed once for each enum value, in declaration order. The callback must
        // receive the same values in the same order.
        foreach (var action in Enum.GetValues<DesktopStatusIndicatorAction>())
            menu.EmitSignal(PopupMenu.SignalName.IdPressed, (long)action);
        Assert.Equal(Enum.GetValues<DesktopStatusIndicatorAction>(), actions);

        Assert.True(_bridge.TrySetStatusIndicatorVisible(false));
        Assert.False(indicator.Visible);
        // Once the indicator is released, visibility requests report false.
        _bridge.ReleaseStatusIndicator();
        Assert.False(_bridge.TrySetStatusIndicatorVisible(true));

        // Quitting ends the tree with exit code 0.
        Assert.True(_bridge.TryQuitApplication());
        Assert.Equal(0, _tree.ExitCode);
    }

    [Fact]
    public void ShowRestoresAMinimizedWindowAndHideHidesIt()
    {
        _widget.Hide();
        // The widget is both hidden and minimized, so showing it must make it visible and also
        // restore Windowed mode.
        _widget.Mode = Window.ModeEnum.Minimized;
        Assert.True(_bridge.TryShowWindow(DesktopWindowId.Widget, focus: true));
        Assert.True(_widget.Visible && _widget.HasFocus());
        Assert.Equal(Window.ModeEnum.Windowed, _widget.Mode);
        // The Main id hides the tree's root window.
        Assert.True(_bridge.TryHideWindow(DesktopWindowId.Main));
        Assert.False(_tree.Root.Visible);

        // Once the widget is freed, the bridge reports failure instead of acting on it.
        _widget.Free();
        Assert.False(_bridge.TryShowWindow(DesktopWindowId.Widget, focus: false));
    }

    [Fact]
    public void PlacementTakesOnlyARealSizeWithinTheWindowsScreen()
    {
        Assert.True(_bridge.TryGetWindowWorkArea(DesktopWindowId.Widget, out var area));
        Assert.Equal(DisplayServer.ScreenGetUsableRect(_widget.CurrentScreen), area.Rect);
        // A 320 by 480 placement whose bottom-right corner sits on the usable rect's end, so it
        // fits exactly.
        var placement = new WindowPlacement(area.Rect.End - new Vector2I(320, 480), new Vector2I(320, 480));
        Assert.True(_bridge.TryApplyWindowPlacement(DesktopWindowId.Widget, placement));
        Assert.Equal(placement, new WindowPlacement(_widget.Position, _widget.Size));
        // A zero size is refused and the widget keeps its earlier size.
        Assert.False(_bridge.TryApplyWindowPlacement(DesktopWindowId.Widget, placement with { Size = Vector2I.Zero }));
        Assert.Equal(placement.Size, _widget.Size);
    }
}
