using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Tests.Support;

/// <summary>Tests that run a stand-in scene tree or mount into AssetRegistry share engine-wide state, so they run one at a time.</summary>
[CollectionDefinition(Collection)]
public sealed class GodotTree
{
    public const string Collection = "Godot scene tree";

    /// <summary>Mounts the placeholder release the game ships, as RuntimeContentController does when nothing is cached.</summary>
    public static void MountBuiltInContent() =>
        AssetRegistry.Instance.Mount(BuiltInRuntimeRelease.Load(ProjectSettings.GlobalizePath(BuiltInRuntimeRelease.DefaultRoot)));

    /// <summary>A release without assets: every key is not ready.</summary>
    public static void MountNothing() =>
        AssetRegistry.Instance.Mount(new RuntimeContentSnapshot("test", "empty", 0, Path.GetTempPath(), new Dictionary<string, RuntimeAssetEntry>()));
}
