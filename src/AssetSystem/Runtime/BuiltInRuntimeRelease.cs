using System.Security.Cryptography;

namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// The content the game ships: a blank placeholder for every asset key. assets.txt lists the keys
/// under the placeholder file they load ("[placeholder.png]" starts a section); the files live in
/// content/assets, as in an installed snapshot. Mounted when no release is cached.
/// </summary>
public static class BuiltInRuntimeRelease
{
    public const string ReleaseId = "builtin";
    public const string DefaultRoot = "res://game_data/runtime/builtin";

    public static RuntimeContentSnapshot Load(string root)
    {
        var assets = new Dictionary<string, RuntimeAssetEntry>(StringComparer.Ordinal);
        (string Path, string Type, string Format, string Mime, string Sha256, long Size)? file = null;
        foreach (var raw in File.ReadLines(Path.Combine(root, "assets.txt")))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith('['))
            {
                var path = "assets/" + line.Trim('[', ']');
                var bytes = File.ReadAllBytes(Path.Combine(root, "content", path));
                var (type, format, mime) = Path.GetExtension(path) switch
                {
                    ".png" => ("image", "png", "image/png"),
                    ".gifanim" => ("image", "gifanim", "application/vnd.albenia.gif-animation+zip"),
                    ".ogv" => ("video", "ogv", "video/ogg"),
                    ".mp3" => ("audio", "mp3", "audio/mpeg"),
                    ".glb" => ("model", "glb", "model/gltf-binary"),
                    _ => throw new InvalidOperationException("Built-in placeholder has an unknown type: " + path),
                };
                file = (path, type, format, mime, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), bytes.LongLength);
                continue;
            }
            var placeholder = file ?? throw new InvalidOperationException("Built-in asset key before any placeholder: " + line);
            assets.Add(line, new RuntimeAssetEntry
            {
                AssetKey = line,
                AssetId = line,
                VersionId = ReleaseId,
                Revision = 1,
                Type = placeholder.Type,
                PackagePath = placeholder.Path,
                Format = placeholder.Format,
                MimeType = placeholder.Mime,
                Sha256 = placeholder.Sha256,
                SizeBytes = placeholder.Size,
            });
        }
        return new RuntimeContentSnapshot(ReleaseId, ReleaseId, 0, Path.GetFullPath(root), assets);
    }
}
