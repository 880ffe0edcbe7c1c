using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Tests.Support;

/// <summary>
/// A schema 1 release (descriptor, manifest, package) built from PNG assets keyed by path; unlisted
/// files go into the package only.
/// </summary>
internal sealed class RuntimeReleaseFixture
{
    public required byte[] DescriptorBytes { get; init; }
    public required byte[] ManifestBytes { get; init; }
    public required byte[] PackageBytes { get; init; }
    public RuntimeReleaseDescriptor Descriptor => RuntimeReleaseDescriptor.Parse(Encoding.UTF8.GetString(DescriptorBytes));

    public static RuntimeReleaseFixture Build(string releaseId, int sequence, IReadOnlyDictionary<string, byte[]> files,
        Func<string, string>? manifestPath = null, IReadOnlyDictionary<string, byte[]>? unlisted = null)
    {
        using var packageStream = new MemoryStream();
        using (var zip = new ZipArchive(packageStream, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in files.Concat(unlisted ?? new Dictionary<string, byte[]>()))
            {
                using var entry = zip.CreateEntry(path).Open();
                entry.Write(bytes);
            }
        var package = packageStream.ToArray();
        var assets = files.Select(file => new
        {
            asset_key = Path.GetFileNameWithoutExtension(file.Key),
            asset_id = "asset-" + Path.GetFileNameWithoutExtension(file.Key).Replace('.', '-'),
            version_id = "v1",
            revision = 1,
            type_code = "image",
            resource = new
            {
                path = manifestPath?.Invoke(file.Key) ?? file.Key,
                format = "png",
                mime_type = "image/png",
                sha256 = Sha(file.Value),
                size_bytes = file.Value.LongLength,
            },
        });
        var packageIntegrity = new { url = $"/api/runtime/releases/{releaseId}/package", sha256 = Sha(package), size_bytes = package.LongLength };
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 1,
            channel = "test",
            release_id = releaseId,
            sequence,
            runtime_profile = "godot-windows-png-v1",
            package = packageIntegrity,
            assets,
        });
        var descriptor = JsonSerializer.SerializeToUtf8Bytes(new
        {
            channel = "test",
            release_id = releaseId,
            sequence,
            manifest = new { url = $"/api/runtime/releases/{releaseId}/manifest", sha256 = Sha(manifest), size_bytes = manifest.LongLength },
            package = packageIntegrity,
        });
        return new RuntimeReleaseFixture { DescriptorBytes = descriptor, ManifestBytes = manifest, PackageBytes = package };
    }

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
