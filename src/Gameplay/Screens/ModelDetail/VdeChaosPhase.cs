/*
 * Phases the model view passes through, from idle to acquiring.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

public enum VdeChaosPhase
{
    Idle,
    Chaos,
    Resonance,
    Collapsing,
    Returning,
    Viewing,
    Acquiring,
}
