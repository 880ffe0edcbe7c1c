/*
 * Story signal kinds and reason categories. Categories start at 1, so 0 names none.
 */
namespace MisaDex.Gameplay.Story;

public enum StorySignalKind
{
    Image,
    Video,
    Model,
    Text,
}

public enum StoryReasonCategory
{
    Human = 1,
    Technology,
    Resources,
    Nature,
}
