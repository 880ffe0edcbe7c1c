/*
 * Something named by a story thumbnail id that takes the loaded Godot texture.
 */
namespace MisaDex.Gameplay.Screens.Common;

public interface IStoryThumbnailTarget
{
    string StoryThumbnailId { get; }
    void ApplyStoryThumbnail(Godot.Texture2D texture);
}
