/*
 * Tray menu actions. Their int values are also the menu item ids.
 */
namespace MisaDex.Infrastructure.Platform;

public enum DesktopStatusIndicatorAction
{
    ShowWidget,
    OpenMain,
    Exit,
}
