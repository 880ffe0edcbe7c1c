using Godot;

namespace MisaDex.Infrastructure.Platform;

public enum DesktopWindowId
{
    Main,
    Widget,
}

/// <summary>
/// Most calls report success as a bool. StartWindowDrag and ReleaseStatusIndicator return nothing.
/// </summary>
public interface IDesktopPlatform
{
    bool TryGetWindowWorkArea(DesktopWindowId windowId, out DesktopWorkArea workArea);
    bool TryApplyWindowPlacement(DesktopWindowId windowId, WindowPlacement placement);
    bool TryApplyWindowMousePassthrough(DesktopWindowId windowId, Vector2[] polygon);
    bool TryShowWindow(DesktopWindowId windowId, bool focus);
    bool TryHideWindow(DesktopWindowId windowId);
    void StartWindowDrag(DesktopWindowId windowId);
    /// <summary>
    /// Indicator actions arrive only through the callback given here.
    /// </summary>
    bool TryConfigureStatusIndicator(Texture2D icon, Action<DesktopStatusIndicatorAction> actionRequested);
    bool TrySetStatusIndicatorVisible(bool visible);
    void ReleaseStatusIndicator();
    bool TryQuitApplication();
}
