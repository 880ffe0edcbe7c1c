using System.Text.Json;
using Godot;
using MisaDex.Gameplay.Story;

namespace MisaDex.Infrastructure.Persistence;

/// <summary>
/// The story progress file. A save writes a temporary file and moves it over the old one, so a
/// failed save (IOException or UnauthorizedAccessException) leaves the previous file intact.
/// </summary>
public sealed class StoryProgressJsonStore
{
    public const string FileName = "story_progress.json";
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <param name="path">An OS path or a user:// path.</param>
    public StoryProgressJsonStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(ProjectSettings.GlobalizePath(path));
    }

    public string Path { get; }

    /// <summary>Beside the portable release when it keeps its own data, else in user://.</summary>
    public static StoryProgressJsonStore CreateDefault() =>
        new(PortablePlayerData.Enabled ? System.IO.Path.Combine(PortablePlayerData.Directory, FileName) : "user://" + FileName);

    /// <summary>A missing file gives fresh progress. Explicit nulls read as empty lists.</summary>
    public StoryProgressSnapshot LoadOrCreate()
    {
        if (!File.Exists(Path)) return new StoryProgressSnapshot();
        StoryProgressSnapshot snapshot = JsonSerializer.Deserialize<StoryProgressSnapshot>(File.ReadAllText(Path), Options) ?? new StoryProgressSnapshot();
        (snapshot.ReceivedStoryIds ??= []).RemoveAll(id => id is null);
        (snapshot.DecryptedModelStoryIds ??= []).RemoveAll(id => id is null);
        (snapshot.UnlockedReasoningRewardIds ??= []).RemoveAll(id => id is null);
        (snapshot.FavoriteStoryIds ??= []).RemoveAll(id => id is null);
        (snapshot.PropShots ??= []).RemoveAll(shot => shot is null);
        (snapshot.Placements ??= []).RemoveAll(placement => placement is null);
        (snapshot.Connections ??= []).RemoveAll(connection => connection is null);
        snapshot.PurchaseIntentResponses ??= [];
        return snapshot;
    }

    public void Save(StoryProgressSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        string temporary = Path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, Options));
        File.Move(temporary, Path, overwrite: true);
    }
}
