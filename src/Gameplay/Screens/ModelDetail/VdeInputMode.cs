/*
 * The two input modes of the model view: orbit and twist.
 */
namespace MisaDex.Gameplay.Screens.ModelDetail;

public enum VdeInputMode
{
    Orbit,
    Twist,
}
