namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// One manifest asset. Parse stores Sha256 in lower case and rejects Revision or SizeBytes values
/// that are not positive.
/// </summary>
public sealed class RuntimeAssetEntry
{
    public required string AssetKey { get; init; }
    public required string AssetId { get; init; }
    public required string VersionId { get; init; }
    public required int Revision { get; init; }
    public required string Type { get; init; }
    public required string PackagePath { get; init; }
    // Per-asset download path under the release's files endpoint. Set for
    // schema_version 2 manifests; null for schema_version 1 assets.
    public string? ResourceUrl { get; init; }
    public required string Format { get; init; }
    public required string MimeType { get; init; }
    public required string Sha256 { get; init; }
    public required long SizeBytes { get; init; }
}
