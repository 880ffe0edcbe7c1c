namespace MisaDex.Gameplay.App;

/// <summary>
/// MainVisible is zero, the state of an unset value.
/// </summary>
public enum DesktopWindowState
{
    MainVisible,
    WidgetVisible,
    TrayOnly,
    Exiting,
}

public enum DesktopWindowCommand
{
    ShowMain,
    ShowWidget,
    HideWidgetToTray,
    Exit,
}
