namespace MisaDex.Infrastructure.Persistence;

/// <summary>
/// Progress for the offline beta that plays the bundled content; it is kept apart from the
/// progress of the downloaded-content build.
/// </summary>
public static class OfflineTestStoryProgress
{
    public const string DefaultPath = "user://offline_test/" + StoryProgressJsonStore.FileName;

    /// <param name="path">An injected store's path, or null for the offline default.</param>
    public static StoryProgressJsonStore CreateStore(string? path) => new(path ?? DefaultPath);
}
