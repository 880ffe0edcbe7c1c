/*
 * The two navigation choices: return to the widget or exit the application.
 */
namespace MisaDex.Gameplay.App;

public enum MainNavigationIntent
{
    ReturnToWidget,
    ExitApplication,
}
