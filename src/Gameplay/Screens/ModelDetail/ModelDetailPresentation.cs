/*
 * The model detail screen's display channels, interaction states, ring actions and ring states.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

public enum ModelDisplayChannel
{
    Standard,
    Rgb,
    XRay,
    Thermal,
}

public enum ModelInteractionState
{
    Uninitialized,
    Loading,
    Overview,
    Selected,
    Focused,
    Failed,
}

public enum ModelRingAction
{
    Liked,
    Export,
    Channels,
    Standard,
    Rgb,
    XRay,
    Thermal,
}

public enum ModelRingState
{
    Closed,
    Ring,
    Channels,
}
