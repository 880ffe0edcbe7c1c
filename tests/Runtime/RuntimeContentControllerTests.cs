/*
 * Checks the runtime content controller against a local content server. Godot's user data folder
 * is pointed at a temporary folder, so the cache starts empty for each test. The controller mounts
 * what it finds when added to a tree, then finishes its Refresh task, which reports notices and
 * may swap in a newer release. Assets are then loaded by key through the shared AssetRegistry.
 * Project settings supply the server URL, token and channel, and tests that use the server set the
 * URL after starting it.
 */
using Godot;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.App;
using MisaDex.Stubs.ContentServer;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Runtime;

/// <summary>One class, so the tests that mount into the shared AssetRegistry run one at a time.</summary>
public class RuntimeContentControllerTests : IDisposable
{
    /// <summary>
    /// An image key; its file in the served folder is the key followed by .png.
    /// </summary>
    private const string Key = "ui.screen.settings.background";
    private readonly TempDir _user = new();
    private readonly TempDir _folder = new();
    /// <summary>
    /// The variable's value before the test, put back on dispose.
    /// </summary>
    private readonly string? _userSetting = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");

    public RuntimeContentControllerTests()
    {
        // Points user data, and with it the content cache under cache/runtime, at the temporary
        // folder.
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", _user.Path);
        ProjectSettings.SetSetting("albenia/runtime_base_url", "");
        ProjectSettings.SetSetting("albenia/runtime_token", "test-token");
        ProjectSettings.SetSetting("albenia/runtime_channel", "test");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", _userSetting);
        _user.Dispose();
        _folder.Dispose();
    }

    [Fact]
    public async Task ControllerMountsTheCacheAtStartThenTheRefreshedReleasePrunesTheOldOneAndAssetsLoadByKey()
    {
        // Files in the served folder are named by asset key plus extension.
        File.WriteAllBytes(Path.Combine(_folder.Path, "audio.receiver.music.track01.wav"), [.. "RIFF\0\0\0\0WAVEfmt \x10\0\0\0\x01\0\x01\0\x40\x1f\0\0\0\0\0\0\x02\0\x10\0data\x02\0\0\0\0\0"u8]);
        File.Copy(ProjectSettings.GlobalizePath("res://game_data/runtime/builtin/content/assets/placeholder.png"), Path.Combine(_folder.Path, Key + ".png"));
        await using var server = await RuntimeContentServer.StartAsync("test-token", new Dictionary<string, string> { ["test"] = _folder.Path });
        // A first refresh through its own updater fills the cache, giving the controller a release
        // to mount at start.
        using (var updater = new RuntimeContentUpdater(server.BaseUrl, "test-token")) await updater.RefreshAsync("test");
        // The release id for the folder as it is now, before the image is replaced.
        var cached = server.Publish("test")!.ReleaseId;
        // Replacing the image with a 3x2 picture makes the server's next release differ from the
        // cached one.
        File.Copy(ProjectSettings.GlobalizePath("res://tests/Runtime/pixels_3x2.png"), Path.Combine(_folder.Path, Key + ".png"), true);
        ProjectSettings.SetSetting("albenia/runtime_base_url", server.BaseUrl);
        var controller = new RuntimeContentController();
        var notices = new List<(RuntimeContentNotice Notice, string Mounted)>();
        controller.NoticeChanged += notice => notices.Add((notice, controller.MountedReleaseId));

        new SceneTree().Root.AddChild(controller);
        // Adding the controller to a tree starts it, and awaiting Refresh waits until the refresh
        // has finished and raised its notices.
        await controller.Refresh;

        // The first notice is the busy check, raised while the cached release is already mounted.
        Assert.Equal((new RuntimeContentNotice(RuntimeContentState.Refreshing, RuntimeContentNoticeKind.Busy, "Checking for new signal content"), cached), notices[0]);
        Assert.Equal(RuntimeContentNoticeKind.Success, notices[1].Notice.Kind);
        Assert.Equal(server.Publish("test")!.ReleaseId, controller.MountedReleaseId);
        // The key now loads the replaced 3x2 image, which shows that the new release is mounted.
        Assert.Equal(new Vector2(3, 2), AssetRegistry.Instance.Load<Texture2D>(Key).GetSize());
        Assert.Equal(2, Assert.IsType<AudioStreamWav>(AssetRegistry.Instance.Load<AudioStream>("audio.receiver.music.track01")).Data.Length);
        // Only the mounted release is left among the cached snapshots, so the older cached one was
        // pruned.
        Assert.Equal([controller.MountedReleaseId], Directory.GetDirectories(Path.Combine(_user.Path, "cache/runtime/snapshots")).Select(Path.GetFileName));
    }

    [Fact]
    public async Task AFailedRefreshKeepsTheMountedRelease()
    {
        File.WriteAllText(Path.Combine(_folder.Path, Key + ".png"), "pixels");
        // The server expects a different token from the test-token the settings give the
        // controller.
        await using var server = await RuntimeContentServer.StartAsync("other-token", new Dictionary<string, string> { ["test"] = _folder.Path });
        ProjectSettings.SetSetting("albenia/runtime_base_url", server.BaseUrl);
        var controller = new RuntimeContentController();
        var notices = new List<RuntimeContentNotice>();
        controller.NoticeChanged += notices.Add;

        new SceneTree().Root.AddChild(controller);
        await controller.Refresh;

        // Nothing was cached, so the built-in release stays mounted and the last notice is a
        // warning.
        Assert.Equal(BuiltInRuntimeRelease.ReleaseId, controller.MountedReleaseId);
        Assert.Equal(new RuntimeContentNotice(RuntimeContentState.BuiltIn, RuntimeContentNoticeKind.Warning,
            "Content update failed; using the content on this device"), notices[^1]);
    }

    [Fact]
    public void WithNothingCachedEveryShippedKeyLoadsAsItsType()
    {
        // The built-in release is mounted as soon as the controller enters the tree, without
        // awaiting Refresh.
        new SceneTree().Root.AddChild(new RuntimeContentController());

        var assets = AssetRegistry.Instance.Mounted!.Assets.Values;
        Assert.Equal(BuiltInRuntimeRelease.ReleaseId, AssetRegistry.Instance.Mounted.ReleaseId);
        foreach (var asset in assets)
        {
            // The asset's type picks the resource type to load; any type other than image, audio
            // or model is loaded as video.
            Resource loaded = asset.Type switch
            {
                "image" => AssetRegistry.Instance.Load<Texture2D>(asset.AssetKey),
                "audio" => AssetRegistry.Instance.Load<AudioStream>(asset.AssetKey),
                "model" => AssetRegistry.Instance.Load<PackedScene>(asset.AssetKey),
                _ => AssetRegistry.Instance.Load<VideoStream>(asset.AssetKey),
            };
            // Keys under ui.indicator. load as RuntimeGifTexture, and no other key does.
            Assert.Equal(asset.AssetKey.StartsWith("ui.indicator."), loaded is RuntimeGifTexture);
        }
        Assert.Contains(assets, asset => asset.AssetKey == "video.system.welcome_intro");
    }

    [Fact]
    public void AnUnknownKeyIsNotReady()
    {
        // Mounts the built-in release directly, without a controller.
        AssetRegistry.Instance.Mount(BuiltInRuntimeRelease.Load(ProjectSettings.GlobalizePath(BuiltInRuntimeRelease.DefaultRoot)));

        var entry = Assert.Throws<InvalidOperationException>(() => AssetRegistry.Instance.GetRequiredAsset("ui.screen.missing"));
        var load = Assert.Throws<InvalidOperationException>(() => AssetRegistry.Instance.Load<Texture2D>("ui.screen.missing"));
        // A known image key requested as audio fails, with a message naming the wanted type, the
        // key and the asset's media type.
        var wrongType = Assert.Throws<InvalidOperationException>(() => AssetRegistry.Instance.Load<AudioStream>(Key));

        Assert.Equal("Asset key is not ready: ui.screen.missing", entry.Message);
        Assert.Equal("Asset key is not ready: ui.screen.missing", load.Message);
        Assert.Equal($"Asset is not a AudioStream: {Key} (image/png)", wrongType.Message);
    }
}
