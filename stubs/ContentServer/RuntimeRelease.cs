// Stand-in for the runtime content server's release publishing: builds one release (descriptor,
// schema 2 manifest, package ZIP and per-asset files) from asset files, with real SHA-256 hashes
// and sizes. An asset's key is its file name without the extension; the extension gives its type.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MisaDex.Stubs.ContentServer;

public sealed class RuntimeRelease
{
    private static readonly Dictionary<string, (string Type, string Format, string Mime)> Types = new()
    {
        [".png"] = ("image", "png", "image/png"),
        [".gifanim"] = ("image", "gifanim", "application/vnd.albenia.gif-animation+zip"),
        [".ogv"] = ("video", "ogv", "video/ogg"),
        [".mp3"] = ("audio", "mp3", "audio/mpeg"),
        [".wav"] = ("audio", "wav", "audio/wav"),
        [".glb"] = ("model", "glb", "model/gltf-binary"),
    };

    public required string Channel { get; init; }
    public required string ReleaseId { get; init; }
    public required int Sequence { get; init; }
    public required byte[] DescriptorBytes { get; init; }
    public required byte[] ManifestBytes { get; init; }
    public required byte[] PackageBytes { get; init; }
    /// <summary>Asset bytes by file id (the SHA-256), served for incremental installs.</summary>
    public required IReadOnlyDictionary<string, byte[]> Files { get; init; }

    /// <summary>
    /// Builds a release from files keyed by package path ("assets/..."); packageOnly entries go into
    /// the ZIP without a manifest entry.
    /// </summary>
    public static RuntimeRelease Build(string channel, string releaseId, int sequence,
        IReadOnlyDictionary<string, byte[]> files, IReadOnlyDictionary<string, byte[]>? packageOnly = null)
    {
        var ordered = files.OrderBy(file => file.Key, StringComparer.Ordinal).ToList();
        using var packageStream = new MemoryStream();
        using (var zip = new ZipArchive(packageStream, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in ordered.Concat(packageOnly ?? new Dictionary<string, byte[]>()))
            {
                var entry = zip.CreateEntry(path);
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        var package = packageStream.ToArray();
        var releaseRoot = $"/api/runtime/releases/{releaseId}";
        var assets = ordered.Select(file =>
        {
            var key = Path.GetFileNameWithoutExtension(file.Key);
            var (type, format, mime) = Types.TryGetValue(Path.GetExtension(file.Key).ToLowerInvariant(), out var known)
                ? known : throw new ArgumentException("Unknown asset type: " + file.Key);
            var sha = Sha(file.Value);
            return new
            {
                asset_key = key,
                asset_id = key,
                version_id = sha[..12],
                revision = 1,
                type_code = type,
                resource = new { path = file.Key, url = $"{releaseRoot}/files/{sha}", format, mime_type = mime, sha256 = sha, size_bytes = file.Value.LongLength },
            };
        }).ToList();
        var packageIntegrity = new { url = $"{releaseRoot}/package", sha256 = Sha(package), size_bytes = package.LongLength };
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 2,
            channel,
            release_id = releaseId,
            sequence,
            runtime_profile = "godot-windows-runtime-v2",
            package = packageIntegrity,
            assets,
        });
        var descriptor = JsonSerializer.SerializeToUtf8Bytes(new
        {
            channel,
            release_id = releaseId,
            sequence,
            manifest = new { url = $"{releaseRoot}/manifest", sha256 = Sha(manifest), size_bytes = manifest.LongLength },
            package = packageIntegrity,
        });
        var served = new Dictionary<string, byte[]>();
        foreach (var (_, bytes) in ordered) served[Sha(bytes)] = bytes;
        return new RuntimeRelease
        {
            Channel = channel, ReleaseId = releaseId, Sequence = sequence,
            DescriptorBytes = descriptor, ManifestBytes = manifest, PackageBytes = package, Files = served,
        };
    }

    /// <summary>The asset files of a folder (any depth) by package path; files of other types are left out.</summary>
    public static Dictionary<string, byte[]> ReadFolder(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Where(path => Types.ContainsKey(Path.GetExtension(path).ToLowerInvariant()))
            .ToDictionary(path => "assets/" + Path.GetRelativePath(folder, path).Replace('\\', '/'), File.ReadAllBytes);

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
