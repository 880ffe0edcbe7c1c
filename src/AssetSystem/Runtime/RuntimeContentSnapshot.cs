namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// One installed release. Its assets live at RootDirectory/content/&lt;PackagePath&gt;.
/// </summary>
public sealed record RuntimeContentSnapshot(
    string Channel,
    string ReleaseId,
    int Sequence,
    string RootDirectory,
    IReadOnlyDictionary<string, RuntimeAssetEntry> Assets);

/// <summary>
/// The installed snapshot and its manifest, from which an incremental install copies unchanged files.
/// </summary>
internal sealed record RuntimeIncrementalBase(RuntimeContentSnapshot Snapshot, RuntimeReleaseManifest Manifest);

/// <summary>
/// An incremental install's snapshot and its byte counts, taken from manifest sizes.
/// </summary>
internal sealed record RuntimeIncrementalInstallResult(RuntimeContentSnapshot Snapshot, long ReusedBytes, long DownloadedBytes);
