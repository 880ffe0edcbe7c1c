/*
 * The actions the main screen offers.
 */
namespace MisaDex.Gameplay.Screens.Main;

public enum MainScreenAction
{
    System,
    Reason,
    Likes,
    History,
    Receive,
}
