/*
 * Scan and tray filters for the reason screen, and which level of its filter menu is open.
 */
namespace MisaDex.Gameplay.Screens.Reason;

public enum ReasonScanFilter
{
    All,
    Scene,
    Prop,
}

public enum ReasonTrayFilter
{
    All,
    Image,
    Video,
    Scan,
    Favorites,
}

public enum ReasonFilterMenu
{
    Root,
    Types,
    Models,
}
