/*
 * The contract of a reasoning session. It exposes the stories placed in slots, the links between
 * them, the stories received, and the rewards not yet received. It also lets stories be placed,
 * returned to the tray and linked, and raises events when a story arrives or a prop card is
 * collected.
 */
namespace MisaDex.Gameplay.Story;

public interface IReasoningSession
{
    IReadOnlyDictionary<string, StoryReasonSlot> Placements { get; }
    IReadOnlyCollection<StoryReasonConnection> Connections { get; }
    IReadOnlyList<StorySignalDefinition> ReceivedStories { get; }
    IReadOnlyList<StorySignalDefinition> UnreceivedReasoningRewards { get; }
    IReadOnlyList<StorySignalDefinition> GetUnplacedStories();
    IReadOnlyList<StorySignalDefinition> GetFavoriteStories();
    StoryPlacementChange PlaceStory(string storyId, StoryReasonSlot target);
    int ReturnStoryToTray(string storyId);
    bool ToggleConnection(string firstStoryId, string secondStoryId);
    event Action<StorySignalDefinition> StoryReceived;
    event Action PropCardCollected;
}
