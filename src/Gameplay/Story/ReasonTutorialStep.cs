/*
 * The steps of the reason tutorial, including its two ends: completed and skipped.
 */
namespace MisaDex.Gameplay.Story;

public enum ReasonTutorialStep
{
    Overview,
    Place,
    Link,
    Goal,
    Completed,
    Skipped,
}
