/*
 * Declares the desktop operations the app relies on and carries them out on Godot. These are work
 * areas, window placement, click-through areas, showing and hiding, dragging, a tray indicator,
 * and quitting. Each Try method answers false when its window has been freed or the step could not
 * be done. Window ids map to the two windows passed in at construction. The status indicator is
 * created on configure, replaced by each later configure, and freed on release.
 */
using Godot;

namespace MisaDex.Infrastructure.Platform;

public enum DesktopWindowId
{
    Main,
    Widget,
}

public interface IDesktopPlatform
{
    /// <summary>
    /// False when the window is gone or its screen's usable rect has no area.
    /// </summary>
    bool TryGetWindowWorkArea(DesktopWindowId windowId, out DesktopWorkArea workArea);
    bool TryApplyWindowPlacement(DesktopWindowId windowId, WindowPlacement placement);
    bool TryApplyWindowMousePassthrough(DesktopWindowId windowId, Vector2[] polygon);
    bool TryShowWindow(DesktopWindowId windowId, bool focus);
    bool TryHideWindow(DesktopWindowId windowId);
    void StartWindowDrag(DesktopWindowId windowId);
    /// <summary>
    /// The callback receives the menu action the user picked. It returns false when no indicator
    /// could be set up.
    /// </summary>
    bool TryConfigureStatusIndicator(Texture2D icon, Action<DesktopStatusIndicatorAction> actionRequested);
    bool TrySetStatusIndicatorVisible(bool visible);
    void ReleaseStatusIndicator();
    bool TryQuitApplication();
}

/// <summary>
/// A screen's usable rectangle (without task bars and docks), in screen pixels.
/// </summary>
public readonly record struct DesktopWorkArea(int Screen, Rect2I Rect);

/// <summary>
/// A window's position and size, in screen pixels.
/// </summary>
public readonly record struct WindowPlacement(Vector2I Position, Vector2I Size);

/// <summary>
/// IDesktopPlatform on Godot's windows, the display server and a StatusIndicator node whose menu
/// lists the DesktopStatusIndicatorAction values, each under its own value as the item id.
/// </summary>
public sealed class DesktopPlatformBridge : IDesktopPlatform
{
    /// <summary>
    /// Parent of the status indicator, and the node whose tree is quit.
    /// </summary>
    private readonly Node _host;
    private readonly Window _main;
    private readonly Window _widget;
    /// <summary>
    /// Null until configured, and null again after release.
    /// </summary>
    private StatusIndicator? _indicator;

    /// <param name="host">The node the status indicator is added under; its tree is the one quit.</param>
    public DesktopPlatformBridge(Node host, Window main, Window widget)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _main = main ?? throw new ArgumentNullException(nameof(main));
        _widget = widget ?? throw new ArgumentNullException(nameof(widget));
    }

    public bool TryGetWindowWorkArea(DesktopWindowId windowId, out DesktopWorkArea workArea)
    {
        workArea = default;
        if (WindowOf(windowId) is not { } window) return false;
        // Uses whichever screen the window is on right now.
        var rect = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
        // A rect with a zero or negative side counts as no work area.
        if (rect.Size.X <= 0 || rect.Size.Y <= 0) return false;
        workArea = new DesktopWorkArea(window.CurrentScreen, rect);
        return true;
    }

    public bool TryApplyWindowPlacement(DesktopWindowId windowId, WindowPlacement placement)
    {
        // Position is not checked. Only a size with a non-positive side is refused.
        if (WindowOf(windowId) is not { } window || placement.Size.X <= 0 || placement.Size.Y <= 0) return false;
        window.Position = placement.Position;
        window.Size = placement.Size;
        return true;
    }

    public bool TryApplyWindowMousePassthrough(DesktopWindowId windowId, Vector2[] polygon)
    {
        if (WindowOf(windowId) is not { } window) return false;
        // An empty polygon gives the whole window the mouse again.
        window.MousePassthroughPolygon = polygon ?? [];
        return true;
    }

    public bool TryShowWindow(DesktopWindowId windowId, bool focus)
    {
        if (WindowOf(windowId) is not { } window) return false;
        // A minimized window is put back to Windowed before being shown.
        if (window.Mode == Window.ModeEnum.Minimized) window.Mode = Window.ModeEnum.Windowed;
        window.Show();
        if (focus) window.GrabFocus();
        // Success is judged by Visible after the calls, not by the calls themselves.
        return window.Visible;
    }

    public bool TryHideWindow(DesktopWindowId windowId)
    {
        if (WindowOf(windowId) is not { } window) return false;
        window.Hide();
        // Likewise, success means the window is no longer visible.
        return !window.Visible;
    }

    /// <summary>
    /// Does nothing when the window has been freed.
    /// </summary>
    public void StartWindowDrag(DesktopWindowId windowId) => WindowOf(windowId)?.StartDrag();

    public bool TryConfigureStatusIndicator(Texture2D icon, Action<DesktopStatusIndicatorAction> actionRequested)
    {
        ArgumentNullException.ThrowIfNull(actionRequested);
        // Needs display-server tray support and a host inside the scene tree. Otherwise nothing is
        // created.
        if (!DisplayServer.HasFeature(DisplayServer.Feature.StatusIndicator) || !_host.IsInsideTree()) return false;
        // Frees any earlier indicator, so repeated calls leave only one.
        ReleaseStatusIndicator();
        _indicator = new StatusIndicator
        {
            Name = "StatusIndicator",
            Icon = icon,
            Tooltip = ProjectSettings.GetSetting("application/config/name", "").AsString(),
        };
        _host.AddChild(_indicator);
        var menu = new PopupMenu { Name = "Menu" };
        // Item ids are the enum's int values (ShowWidget 0, OpenMain 1, Exit 2), so IdPressed
        // casts straight back.
        menu.AddItem("Show Widget", (int)DesktopStatusIndicatorAction.ShowWidget);
        menu.AddItem("Open Main", (int)DesktopStatusIndicatorAction.OpenMain);
        menu.AddItem("Exit", (int)DesktopStatusIndicatorAction.Exit);
        menu.IdPressed += id => actionRequested((DesktopStatusIndicatorAction)id);
        _indicator.AddChild(menu);
        // Set once the menu is in the tree, so the indicator binds it as its native menu.
        _indicator.Menu = "Menu";
        return true;
    }

    public bool TrySetStatusIndicatorVisible(bool visible)
    {
        // IsInstanceValid also catches an indicator that was freed elsewhere.
        if (_indicator == null || !GodotObject.IsInstanceValid(_indicator)) return false;
        _indicator.Visible = visible;
        return true;
    }

    public void ReleaseStatusIndicator()
    {
        // QueueFree deletes the node later. The field is cleared now, so later calls see no
        // indicator.
        if (_indicator != null && GodotObject.IsInstanceValid(_indicator)) _indicator.QueueFree();
        _indicator = null;
    }

    public bool TryQuitApplication()
    {
        // Quits through the host's tree, and cannot when the host is detached.
        if (!_host.IsInsideTree()) return false;
        _host.GetTree().Quit();
        return true;
    }

    private Window? WindowOf(DesktopWindowId windowId)
    {
        // Every id other than Main maps to the widget window.
        var window = windowId == DesktopWindowId.Main ? _main : _widget;
        // A freed window gives null, which the Try methods turn into false.
        return GodotObject.IsInstanceValid(window) ? window : null;
    }
}
