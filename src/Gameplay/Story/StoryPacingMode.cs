/*
 * The two story pacing modes: player test and roadshow.
 */
namespace MisaDex.Gameplay.Story;

public enum StoryPacingMode
{
    PlayerTest,
    Roadshow,
}
