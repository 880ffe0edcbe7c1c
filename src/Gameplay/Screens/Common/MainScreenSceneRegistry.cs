/*
 * Each screen id maps to a scene path and a delegate that builds the screen from that scene, all
 * in one static table. CreateFactory wraps the table in a MainScreenFactory. On the first request
 * for an id, the factory loads that scene and keeps it if the load succeeded. Create then
 * instantiates it through the entry's delegate, so the screen it returns is not yet in the tree.
 * ValidateAllConfigured tries every id at once, so a missing or broken scene shows up in one error
 * instead of at first navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MisaDex.Gameplay.Screens.History;
using MisaDex.Gameplay.Screens.Likes;
using MisaDex.Gameplay.Screens.ImageDetail;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Gameplay.Screens.TextDetail;
using MisaDex.Gameplay.Screens.VideoDetail;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Screens.Reason;
using MisaDex.Gameplay.Screens.Settings;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>The scene of each screen in the build (node MainScreenScenes of the main scene).</summary>
public partial class MainScreenSceneRegistry : Node
{
    // Each screen joins here with its scene when it joins the build.
    private static readonly Dictionary<MainScreenId, MainScreenFactory.Entry> Scenes = new()
    {
        [MainScreenId.Main] = Scene<MainScreen>("res://gameplay/screens/main/MainScreen.tscn"),
        [MainScreenId.History] = Scene<HistoryScreen>("res://gameplay/screens/history/HistoryScreen.tscn"),
        [MainScreenId.Likes] = Scene<LikesScreen>("res://gameplay/screens/likes/LikesScreen.tscn"),
        [MainScreenId.ImageDetail] = Scene<ImageDetailScreen>("res://gameplay/screens/image_detail/ImageDetailScreen.tscn"),
        [MainScreenId.VideoDetail] = Scene<VideoDetailScreen>("res://gameplay/screens/video_detail/VideoDetailScreen.tscn"),
        [MainScreenId.TextDetail] = Scene<TextDetailScreen>("res://gameplay/screens/text_detail/TextDetailScreen.tscn"),
        [MainScreenId.ModelDetail] = Scene<ModelDetailScreen>("res://gameplay/screens/model_detail/ModelDetailScreen.tscn"),
        [MainScreenId.Reason] = new("res://gameplay/screens/reason/ReasonScreen.tscn", scene =>
        {
            // The Reason screen needs a custom delegate because its two card scenes are filled in
            // after instantiation, before the screen enters the tree and runs _Ready.
            var screen = scene.Instantiate<ReasonScreen>();
            // The Reason scene sets its two card scenes; where it does not, they load from beside it.
            screen.EvidenceCardScene ??= GD.Load<PackedScene>("res://gameplay/screens/reason/ReasonEvidenceCard.tscn");
            screen.RewardCardScene ??= GD.Load<PackedScene>("res://gameplay/screens/reason/ReasonRewardCard.tscn");
            return screen;
        }),
        [MainScreenId.Settings] = Scene<SettingsScreen>("res://gameplay/screens/settings/SettingsScreen.tscn"),
    };

    /// <summary>
    /// Every factory shares this one static table, but each factory keeps its own cache of loaded
    /// scenes.
    /// </summary>
    public MainScreenFactory CreateFactory() => new(Scenes);

    /// <summary>
    /// This covers the common case, where casting the instantiated root to T is all a screen needs.
    /// </summary>
    private static MainScreenFactory.Entry Scene<T>(string path) where T : MainScreenBase =>
        new(path, scene => scene.Instantiate<T>());
}

public sealed class MainScreenFactory
{
    /// <summary>
    /// Entry pairs a path with a builder so a screen can run its own setup after instantiation, as
    /// Reason does.
    /// </summary>
    internal sealed record Entry(string ScenePath, Func<PackedScene, MainScreenBase> Instantiate);

    private readonly IReadOnlyDictionary<MainScreenId, Entry> _entries;
    /// <summary>
    /// Only scenes that loaded are kept here; an id whose scene failed to load is loaded again on
    /// its next request.
    /// </summary>
    private readonly Dictionary<MainScreenId, PackedScene> _loaded = [];

    internal MainScreenFactory(IReadOnlyDictionary<MainScreenId, Entry> entries)
    {
        _entries = entries;
    }

    /// <summary>Throws unless every MainScreenId has a scene that loads.</summary>
    public void ValidateAllConfigured()
    {
        // Enum.GetValues lists every declared id, so an id left out of the table fails here too.
        // The loads also fill the cache for later Create calls.
        var missing = Enum.GetValues<MainScreenId>().Where(id => TryLoad(id) is null).ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException("Main screens without a scene: " + string.Join(", ", missing));
    }

    /// <summary>A new, unconfigured instance of the screen's scene (not yet in the tree).</summary>
    public MainScreenBase Create(MainScreenId screenId)
    {
        var scene = TryLoad(screenId) ?? throw new InvalidOperationException($"Main screen {screenId} has no scene.");
        // Indexing cannot miss here, because TryLoad returns a scene only for an id that has an
        // entry.
        return _entries[screenId].Instantiate(scene);
    }

    private PackedScene? TryLoad(MainScreenId screenId)
    {
        // For example, the first Create(History) loads and stores the scene; the second gets it
        // straight from the cache.
        if (_loaded.TryGetValue(screenId, out var scene)) return scene;
        if (!_entries.TryGetValue(screenId, out var entry)) return null;
        scene = GD.Load<PackedScene>(entry.ScenePath);
        if (scene != null) _loaded[screenId] = scene;
        return scene;
    }
}
