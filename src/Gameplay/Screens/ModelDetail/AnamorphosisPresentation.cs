/*
 * Internal phases of the anamorphosis puzzle and its chaos patterns.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

internal enum AnamorphosisPhase
{
    Chaos,
    Resonance,
    Collapsing,
    Solved,
}

internal enum ChaosPattern
{
    Mirror,
    Scan,
    Echo,
    Neighborhood,
    Twist,
}
