global using AssetManifestEntry = MisaDex.AssetSystem.Runtime.RuntimeAssetEntry;
using Godot;

namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// The mounted release's assets by key. Load reads the asset's file from the snapshot on every call,
/// so each caller gets its own resource (an animated image is disposed by the one who loaded it).
/// </summary>
public sealed class AssetRegistry
{
    public static AssetRegistry Instance { get; } = new();

    public RuntimeContentSnapshot? Mounted { get; private set; }

    /// <summary>Replaces the mounted release; loads after this read the new one.</summary>
    public void Mount(RuntimeContentSnapshot snapshot) => Mounted = snapshot ?? throw new ArgumentNullException(nameof(snapshot));

    public AssetManifestEntry GetRequiredAsset(string key) => Find(Mounted, key).Entry;

    public T Load<T>(string key) where T : Resource
    {
        var (snapshot, entry) = Find(Mounted, key);
        var path = Path.Combine(snapshot.RootDirectory, "content", entry.PackagePath);
        Resource? resource = (entry.Type, entry.Format) switch
        {
            ("image", "png") => Image.LoadFromFile(path) is { } image ? ImageTexture.CreateFromImage(image) : null,
            ("image", "gifanim") => RuntimeGifTexture.LoadFromFile(path),
            ("video", "ogv") => new VideoStreamTheora { File = path },
            ("audio", "mp3") => AudioStreamMP3.LoadFromFile(path),
            ("audio", "wav") => AudioStreamWav.LoadFromFile(path),
            ("model", "glb") => LoadModel(path),
            _ => throw new InvalidOperationException($"Asset type cannot be loaded: {key} ({entry.Type}/{entry.Format})"),
        };
        if (resource == null) throw new InvalidOperationException($"Asset file could not be read: {key}");
        return resource as T ?? throw new InvalidOperationException($"Asset is not a {typeof(T).Name}: {key} ({entry.Type}/{entry.Format})");
    }

    /// <summary>A glTF binary model as a scene of its nodes.</summary>
    private static PackedScene? LoadModel(string path)
    {
        var state = new GltfState();
        if (new GltfDocument().AppendFromFile(path, state) != Error.Ok) return null;
        var root = new GltfDocument().GenerateScene(state);
        // Pack keeps only the nodes the root owns.
        foreach (var node in root.FindChildren("*", "", true, false)) node.Owner = root;
        var scene = new PackedScene();
        var error = scene.Pack(root);
        root.Free();
        return error == Error.Ok ? scene : null;
    }

    private static (RuntimeContentSnapshot Snapshot, AssetManifestEntry Entry) Find(RuntimeContentSnapshot? snapshot, string key)
    {
        if (snapshot != null && key != null && snapshot.Assets.TryGetValue(key, out var entry)) return (snapshot, entry);
        throw new InvalidOperationException("Asset key is not ready: " + key);
    }
}
