using System.Text.Json;
using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Gameplay.App;

/// <summary>What the content controller tells the player: the mounted content's state and how to show it.</summary>
public sealed record RuntimeContentNotice(RuntimeContentState State, RuntimeContentNoticeKind Kind, string Message);

/// <summary>
/// The main scene's optional RuntimeContent node. At start it mounts the cached release, or the
/// built-in one when nothing is cached, then refreshes from the content server named by the
/// albenia/runtime_* settings (none when the base URL is empty). A refresh that fails keeps what is
/// mounted.
/// </summary>
public partial class RuntimeContentController : Node
{
    private const string CacheRoot = "user://cache/runtime";
    private readonly CancellationTokenSource _stopping = new();

    public event Action<RuntimeContentNotice> NoticeChanged;

    public string MountedReleaseId => AssetRegistry.Instance.Mounted?.ReleaseId ?? "";
    /// <summary>The refresh started at _Ready; complete when none runs.</summary>
    internal Task Refresh { get; private set; } = Task.CompletedTask;

    public override void _Ready()
    {
        var mounted = RuntimeContentState.Cached;
        try
        {
            AssetRegistry.Instance.Mount(RuntimePackageInstaller.LoadCurrent(ProjectSettings.GlobalizePath(CacheRoot)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            if (exception is not FileNotFoundException and not DirectoryNotFoundException)
                GD.PushWarning("Cached runtime content is unusable; using built-in content: " + exception.Message);
            AssetRegistry.Instance.Mount(BuiltInRuntimeRelease.Load(ProjectSettings.GlobalizePath(BuiltInRuntimeRelease.DefaultRoot)));
            mounted = RuntimeContentState.BuiltIn;
        }
        var baseUrl = ProjectSettings.GetSetting("albenia/runtime_base_url", "").AsString();
        if (baseUrl.Length > 0)
            Refresh = RefreshAsync(
                baseUrl,
                ProjectSettings.GetSetting("albenia/runtime_token", "").AsString(),
                ProjectSettings.GetSetting("albenia/runtime_channel", "test").AsString(),
                mounted);
    }

    public override void _ExitTree() => _stopping.Cancel();

    private async Task RefreshAsync(string baseUrl, string token, string channel, RuntimeContentState mounted)
    {
        Publish(new(RuntimeContentState.Refreshing, RuntimeContentNoticeKind.Busy, "Checking for new signal content"));
        try
        {
            using var updater = new RuntimeContentUpdater(baseUrl, token, CacheRoot);
            var snapshot = await updater.RefreshAsync(channel, _stopping.Token);
            AssetRegistry.Instance.Mount(snapshot);
            var installed = updater.LastDisposition is RuntimeRefreshDisposition.HigherSequenceInstalled
                or RuntimeRefreshDisposition.HigherSequenceIncrementalInstalled;
            if (installed) PruneCache(snapshot.ReleaseId);
            Publish(new(
                RuntimeContentState.Current,
                installed ? RuntimeContentNoticeKind.Success : RuntimeContentNoticeKind.Hidden,
                installed ? "Signal content updated: " + snapshot.ReleaseId : ""));
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            GD.PushWarning($"Runtime content refresh failed; keeping {MountedReleaseId}: {exception.Message}");
            Publish(new(mounted, RuntimeContentNoticeKind.Warning, "Content update failed; using the content on this device"));
        }
    }

    /// <summary>Removes the releases older than the mounted one; one that can't be removed stays until the next install.</summary>
    private static void PruneCache(string mountedReleaseId)
    {
        try
        {
            RuntimePackageInstaller.PruneCache(ProjectSettings.GlobalizePath(CacheRoot), mountedReleaseId);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            GD.PushWarning("Old runtime content could not be removed: " + exception.Message);
        }
    }

    private void Publish(RuntimeContentNotice notice) => NoticeChanged?.Invoke(notice);
}
