/*
 * Checks that the runtime package installer puts a built release into a cache folder and reads it
 * back, and that it refuses altered or escaping input. Each test builds a release with
 * RuntimeRelease.Build and parses the descriptor from the bytes it produced. It then passes the
 * descriptor, manifest bytes and package bytes to Install on a new temporary folder. The failure
 * tests change one of those inputs, then check the exception message and that neither current.json
 * nor a snapshots folder was written.
 */
using System.Text;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Stubs.ContentServer;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.AssetSystem;

public class RuntimePackageInstallerTests
{
    /// <summary>
    /// Two assets keyed by their path in the package. Their bytes are plain ASCII text, so a test
    /// can read an installed file back and compare it as a string.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["assets/ui.screen.main.background.png"] = Encoding.ASCII.GetBytes("background pixels"),
        ["assets/ui.screen.main.ring.png"] = Encoding.ASCII.GetBytes("ring pixels"),
    };

    /// <summary>
    /// Returns the parsed descriptor with the raw manifest and package bytes. packageOnly adds
    /// entries to the package beyond the given files; the unexpected-entry test below relies on it.
    /// </summary>
    private static (RuntimeReleaseDescriptor Descriptor, byte[] ManifestBytes, byte[] PackageBytes) Build(
        string releaseId, IReadOnlyDictionary<string, byte[]> files, IReadOnlyDictionary<string, byte[]>? packageOnly = null)
    {
        // The descriptor is parsed back from its UTF-8 bytes, so Install gets what a reader of the
        // descriptor text would get.
        var release = RuntimeRelease.Build("test", releaseId, 1, files, packageOnly);
        return (RuntimeReleaseDescriptor.Parse(Encoding.UTF8.GetString(release.DescriptorBytes)), release.ManifestBytes, release.PackageBytes);
    }

    [Fact]
    public void InstallFromBytesThenLoadCurrentGivesTheSameRelease()
    {
        using var cache = new TempDir();
        var release = Build("r1", Files);

        var installed = RuntimePackageInstaller.Install(release.Descriptor, release.ManifestBytes, release.PackageBytes, cache.Path);
        var loaded = RuntimePackageInstaller.LoadCurrent(cache.Path);

        Assert.Equal("r1", loaded.ReleaseId);
        Assert.Equal(installed.RootDirectory, loaded.RootDirectory);
        // Assets are looked up by key, without the folder or extension, and PackagePath under the
        // content folder locates the installed file.
        var ring = loaded.Assets["ui.screen.main.ring"];
        Assert.Equal("ring pixels", File.ReadAllText(Path.Combine(loaded.RootDirectory, "content", ring.PackagePath)));
        // A successful install leaves the downloads folder in place but empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(cache.Path, "downloads")));
    }

    [Fact]
    public void LoadCurrentRejectsAnAssetChangedInTheCache()
    {
        using var cache = new TempDir();
        var release = Build("r1", Files);
        var installed = RuntimePackageInstaller.Install(release.Descriptor, release.ManifestBytes, release.PackageBytes, cache.Path);
        // "ring pixelz" has the same length as the original, so only a content check can notice
        // the change when the cache is loaded.
        File.WriteAllText(Path.Combine(installed.RootDirectory, "content", "assets", "ui.screen.main.ring.png"), "ring pixelz");

        Assert.Throws<InvalidOperationException>(() => RuntimePackageInstaller.LoadCurrent(cache.Path));
    }

    [Fact]
    public void PackageThatDiffersFromTheDescriptorIsRejectedBeforeTheCacheIsTouched()
    {
        using var cache = new TempDir();
        var release = Build("r1", Files);
        // A release with other files gives a package of a different size, which fails the size
        // check.
        var other = Build("r1", new Dictionary<string, byte[]> { ["assets/a.png"] = [1, 2, 3] });
        var sameSize = (byte[])release.PackageBytes.Clone();
        // Flipping the last byte keeps the length the same, so only the SHA-256 comparison can
        // reject this copy.
        sameSize[^1] ^= 0xFF;

        var size = Assert.Throws<InvalidOperationException>(() =>
            RuntimePackageInstaller.Install(release.Descriptor, release.ManifestBytes, other.PackageBytes, cache.Path));
        var hash = Assert.Throws<InvalidOperationException>(() =>
            RuntimePackageInstaller.Install(release.Descriptor, release.ManifestBytes, sameSize, cache.Path));

        Assert.Equal("Package size differs from descriptor.", size.Message);
        Assert.Equal("Package SHA-256 differs from descriptor.", hash.Message);
        // Neither rejection leaves current.json or a snapshots folder in the cache.
        Assert.False(File.Exists(Path.Combine(cache.Path, "current.json")));
        Assert.False(Directory.Exists(Path.Combine(cache.Path, "snapshots")));
    }

    [Fact]
    public void ManifestThatDiffersFromTheDescriptorIsRejected()
    {
        using var cache = new TempDir();
        var release = Build("r1", Files);
        var manifest = (byte[])release.ManifestBytes.Clone();
        // Changing a byte near the end of the manifest must fail the manifest hash comparison with
        // the descriptor.
        manifest[^2] = (byte)' ';

        var error = Assert.Throws<InvalidOperationException>(() =>
            RuntimePackageInstaller.Install(release.Descriptor, manifest, release.PackageBytes, cache.Path));

        Assert.Equal("Manifest SHA-256 differs from descriptor.", error.Message);
    }

    [Fact]
    public void PathOutsideThePackageIsRejected()
    {
        using var cache = new TempDir();
        // Rewrites each key so that assets/x.png becomes assets/../../x.png, which resolves above
        // the package root. The manifest lists these paths, so they fail the path check.
        var escaping = Build("r1", Files.ToDictionary(file => file.Key.Replace("assets/", "assets/../../"), file => file.Value));
        // Keeps the normal files but adds ../outside.png to the package only, so it fails the
        // entry check as an unexpected entry rather than the path check.
        var unlisted = Build("r1", Files, new Dictionary<string, byte[]> { ["../outside.png"] = [9] });

        var path = Assert.Throws<InvalidOperationException>(() =>
            RuntimePackageInstaller.Install(escaping.Descriptor, escaping.ManifestBytes, escaping.PackageBytes, cache.Path));

        var entry = Assert.Throws<InvalidOperationException>(() =>
            RuntimePackageInstaller.Install(unlisted.Descriptor, unlisted.ManifestBytes, unlisted.PackageBytes, cache.Path));

        Assert.StartsWith("Unsafe runtime package path: assets/../../", path.Message);
        Assert.Equal("Runtime Package contains an unexpected or duplicate entry: ../outside.png", entry.Message);
        // Nothing is written at the escaped target beside the cache folder.
        Assert.False(File.Exists(Path.GetFullPath(Path.Combine(cache.Path, "..", "outside.png"))));
        Assert.False(File.Exists(Path.Combine(cache.Path, "current.json")));
    }
}
