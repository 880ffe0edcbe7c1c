/*
 * Runs the content updater against a local content server and a temporary cache, checking the
 * outcome each refresh reports. The cases are a first full install, an incremental update that
 * downloads only the changed files, and reuse of the current release. They also cover a server
 * reached under a path prefix, and a lower server sequence that leaves the newer cached release in
 * place.
 */
using MisaDex.AssetSystem.Runtime;
using MisaDex.Stubs.ContentServer;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Runtime;

public class RuntimeContentRefreshTests
{
    private const string Token = "test-token";

    [Fact]
    public async Task RefreshInstallsThePackageThenOnlyChangedFilesThenReusesTheCurrentRelease()
    {
        using var folder = new TempDir();
        using var cache = new TempDir();
        var background = Path.Combine(folder.Path, "ui.screen.settings.background.png");
        File.WriteAllText(background, "old pixels");
        File.WriteAllBytes(Path.Combine(folder.Path, "audio.receiver.music.track01.mp3"), new byte[1000]);
        await using var server = await RuntimeContentServer.StartAsync(Token, new Dictionary<string, string> { ["test"] = folder.Path });
        using var updater = new RuntimeContentUpdater(server.BaseUrl, Token, cache.Path);

        // The first refresh downloads the whole package and keeps it as package.zip in the release
        // folder.
        var full = await updater.RefreshAsync("test");
        Assert.Equal(RuntimeRefreshDisposition.HigherSequenceInstalled, updater.LastDisposition);
        Assert.True(File.Exists(Path.Combine(full.RootDirectory, "package.zip")));

        // The new text is 11 bytes, while the 1000-byte audio file stays unchanged.
        File.WriteAllText(background, "new pixels!");
        var incremental = await updater.RefreshAsync("test");
        Assert.Equal(RuntimeRefreshDisposition.HigherSequenceIncrementalInstalled, updater.LastDisposition);
        // The changed folder arrives as sequence 2. The audio's 1000 bytes are reused from the
        // cache, and only the image's 11 bytes are downloaded.
        Assert.Equal(2, incremental.Sequence);
        Assert.Equal(1000, updater.LastIncrementalReusedBytes);
        Assert.Equal(11, updater.LastIncrementalDownloadedBytes);
        var entry = incremental.Assets["ui.screen.settings.background"];
        // The installed file under content holds the new text.
        Assert.Equal("new pixels!", File.ReadAllText(Path.Combine(incremental.RootDirectory, "content", entry.PackagePath)));

        // With nothing changed, the current release is reused and the reused-bytes counter reads
        // zero.
        var reused = await updater.RefreshAsync("test");
        Assert.Equal(RuntimeRefreshDisposition.CurrentReused, updater.LastDisposition);
        Assert.Equal(incremental.ReleaseId, reused.ReleaseId);
        Assert.Equal(0, updater.LastIncrementalReusedBytes);
    }

    [Fact]
    public async Task ABaseUrlWithAPathPrefixReachesTheApiUnderIt()
    {
        using var folder = new TempDir();
        using var cache = new TempDir();
        File.WriteAllText(Path.Combine(folder.Path, "ui.screen.settings.background.png"), "pixels");
        // Port 0 lets the system pick a free port, and the updater is given server.BaseUrl.
        await using var server = await RuntimeContentServer.StartAsync(Token, new Dictionary<string, string> { ["test"] = folder.Path }, "http://127.0.0.1:0/content/");
        using var updater = new RuntimeContentUpdater(server.BaseUrl, Token, cache.Path);

        var installed = await updater.RefreshAsync("test");

        Assert.Equal(RuntimeRefreshDisposition.HigherSequenceInstalled, updater.LastDisposition);
        Assert.True(installed.Assets.ContainsKey("ui.screen.settings.background"));
    }

    [Fact]
    public async Task ALowerServerSequenceKeepsTheCachedRelease()
    {
        using var folder = new TempDir();
        using var cache = new TempDir();
        File.WriteAllText(Path.Combine(folder.Path, "ui.screen.settings.background.png"), "pixels");
        // Two servers publish the same folder, one starting at sequence 5 and one at 4.
        await using var newer = await RuntimeContentServer.StartAsync(Token, new Dictionary<string, string> { ["test"] = folder.Path }, firstSequence: 5);
        await using var older = await RuntimeContentServer.StartAsync(Token, new Dictionary<string, string> { ["test"] = folder.Path }, firstSequence: 4);
        // The first updater installs sequence 5 into the shared cache and is disposed before the
        // second one is made.
        using (var updater = new RuntimeContentUpdater(newer.BaseUrl, Token, cache.Path)) await updater.RefreshAsync("test");
        using var rollback = new RuntimeContentUpdater(older.BaseUrl, Token, cache.Path);

        var kept = await rollback.RefreshAsync("test");

        // The server's sequence 4 is lower than the cached 5, so the refresh returns the cached
        // release and the current release on disk stays at 5.
        Assert.Equal(RuntimeRefreshDisposition.ServerRollbackIgnored, rollback.LastDisposition);
        Assert.Equal(5, kept.Sequence);
        Assert.Equal(5, RuntimePackageInstaller.LoadCurrent(cache.Path).Sequence);
    }
}
