using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Tests.Support;

internal static class TestContent
{
    /// <summary>Mounts the placeholder release the game ships, as RuntimeContentController does when nothing is cached.</summary>
    public static void MountBuiltIn() =>
        AssetRegistry.Instance.Mount(BuiltInRuntimeRelease.Load(ProjectSettings.GlobalizePath(BuiltInRuntimeRelease.DefaultRoot)));

    /// <summary>A release without assets: every key is not ready.</summary>
    public static void MountNothing() =>
        AssetRegistry.Instance.Mount(new RuntimeContentSnapshot("test", "empty", 0, Path.GetTempPath(), new Dictionary<string, RuntimeAssetEntry>()));
}
