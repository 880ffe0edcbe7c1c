/*
 * Turns a runtime release manifest from JSON into an immutable object. Parsing stops with an
 * exception at the first field that is missing, of the wrong kind, not positive, or an unsafe
 * path. Parse reads schema_version first and accepts only 1 or 2. It then builds one entry per
 * element of the assets array through the RuntimeJson readers, and reads the release-level fields
 * last. Every asset's path must lie under assets/. Under schema 2 each asset's url must also lie
 * under this release's files endpoint.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;

namespace MisaDex.AssetSystem.Runtime;

public sealed class RuntimeReleaseManifest
{
    public required int SchemaVersion { get; init; }
    public required string Channel { get; init; }
    public required string ReleaseId { get; init; }
    public required int Sequence { get; init; }
    public required string RuntimeProfile { get; init; }
    public required RuntimeIntegrityDescriptor Package { get; init; }
    public required IReadOnlyDictionary<string, RuntimeAssetEntry> Assets { get; init; }

    public static RuntimeReleaseManifest Parse(string json)
    {
        // A null or blank string fails here with ArgumentException. Text that is not valid JSON
        // fails in JsonDocument.Parse with JsonException.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // Every value is copied out as a string or number before returning, so disposing the
        // document here is fine.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // Read first because it decides, per asset, whether resource.url is required.
        var schemaVersion = RuntimeJson.RequiredPositiveInt32(root, "schema_version");
        if (schemaVersion is not 1 and not 2)
        {
            throw new InvalidOperationException($"Unsupported runtime manifest schema version: {schemaVersion}");
        }
        // An empty array passes and gives a manifest with no assets. A missing array, or a value
        // that is not an array, throws.
        if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("Runtime manifest is missing the assets array.");
        }

        // schema_version 2: every asset carries its own resource URL under the
        // release's files path. schema_version 1 assets have no such URL.
        var releaseId = RuntimeJson.RequiredString(root, "release_id");
        // Ordinal keys, so asset keys that differ only in case are separate entries.
        var entries = new Dictionary<string, RuntimeAssetEntry>(StringComparer.Ordinal);
        foreach (var element in assets.EnumerateArray())
        {
            var assetKey = RuntimeJson.RequiredString(element, "asset_key");
            var resource = RuntimeJson.RequiredObject(element, "resource");
            var relativePath = RuntimeJson.RequiredString(resource, "path");
            ValidatePackagePath(relativePath);
            // Under schema 1 any url in the resource is ignored, and ResourceUrl stays null.
            var resourceUrl = schemaVersion >= 2
                ? RuntimeJson.RequiredString(resource, "url")
                : null;
            if (resourceUrl is not null)
            {
                ValidateResourceUrl(resourceUrl, releaseId);
            }
            // Dictionary.Add throws ArgumentException when an asset_key repeats, so a duplicate
            // key fails the whole parse.
            entries.Add(assetKey, new RuntimeAssetEntry
            {
                AssetKey = assetKey,
                AssetId = RuntimeJson.RequiredString(element, "asset_id"),
                VersionId = RuntimeJson.RequiredString(element, "version_id"),
                Revision = RuntimeJson.RequiredPositiveInt32(element, "revision"),
                Type = RuntimeJson.RequiredString(element, "type_code"),
                PackagePath = relativePath,
                ResourceUrl = resourceUrl,
                Format = RuntimeJson.RequiredString(resource, "format"),
                MimeType = RuntimeJson.RequiredString(resource, "mime_type"),
                Sha256 = RuntimeJson.RequiredSha256(resource, "sha256"),
                SizeBytes = RuntimeJson.RequiredPositiveInt64(resource, "size_bytes"),
            });
        }

        // Sequence must be positive. Package must be an object with url, sha256 and size_bytes.
        return new RuntimeReleaseManifest
        {
            SchemaVersion = schemaVersion,
            Channel = RuntimeJson.RequiredString(root, "channel"),
            ReleaseId = releaseId,
            Sequence = RuntimeJson.RequiredPositiveInt32(root, "sequence"),
            RuntimeProfile = RuntimeJson.RequiredString(root, "runtime_profile"),
            Package = RuntimeJson.ParseIntegrity(root, "package"),
            Assets = new ReadOnlyDictionary<string, RuntimeAssetEntry>(entries),
        };
    }

    /// <summary>
    /// Checks the url against the exact path for this release. The releaseId is used verbatim.
    /// </summary>
    private static void ValidateResourceUrl(string url, string releaseId)
    {
        // Example: release_id r1 gives the prefix /api/runtime/releases/r1/files/. The url
        // /api/runtime/releases/r1/files/a-b_1 passes, while …/files/a.b fails because '.' is not
        // allowed after the prefix.
        var expectedPrefix = $"/api/runtime/releases/{releaseId}/files/";
        // The remainder after the prefix must be non-empty and use only ASCII letters, digits, '-'
        // and '_'. So it can add no further path segment, query or fragment.
        if (!url.StartsWith(expectedPrefix, StringComparison.Ordinal)
            || url.Length == expectedPrefix.Length
            || url.Contains('\\', StringComparison.Ordinal)
            || url.Contains("..", StringComparison.Ordinal)
            || url.Contains('?', StringComparison.Ordinal)
            || url.Contains('#', StringComparison.Ordinal)
            || !url[expectedPrefix.Length..].All(character => char.IsAsciiLetterOrDigit(character)
                || character is '-' or '_'))
        {
            throw new InvalidOperationException("Unsafe runtime resource URL: " + url);
        }
    }

    private static void ValidatePackagePath(string path)
    {
        // The path must start with assets/ and have no backslash. Only whole segments equal to
        // ".." are refused: assets/../x splits into assets, .., x and fails, but assets/a..b
        // passes.
        if (!path.StartsWith("assets/", StringComparison.Ordinal)
            || path.Contains('\\', StringComparison.Ordinal)
            || path.StartsWith("/", StringComparison.Ordinal)
            || path.Split('/').Contains("..", StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Unsafe runtime package path: " + path);
        }
    }
}

/// <summary>
/// Shared readers for runtime JSON fields. Each returns the value or throws
/// InvalidOperationException naming the property.
/// </summary>
internal static class RuntimeJson
{
    /// <summary>
    /// Reads an object holding url, sha256 and size_bytes, with the same rules as an asset's
    /// resource.
    /// </summary>
    internal static RuntimeIntegrityDescriptor ParseIntegrity(
        JsonElement parent,
        string propertyName)
    {
        var element = RequiredObject(parent, propertyName);
        return new RuntimeIntegrityDescriptor
        {
            Url = RequiredString(element, "url"),
            Sha256 = RequiredSha256(element, "sha256"),
            SizeBytes = RequiredPositiveInt64(element, "size_bytes"),
        };
    }

    /// <summary>
    /// A property that is missing, or present but not a JSON object, fails alike.
    /// </summary>
    internal static JsonElement RequiredObject(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var element)
            || element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Runtime JSON property must be an object: " + propertyName);
        }
        return element;
    }

    /// <summary>
    /// A whitespace-only string counts as empty and is refused.
    /// </summary>
    internal static string RequiredString(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var element)
            || element.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(element.GetString()))
        {
            throw new InvalidOperationException("Runtime JSON property must be a non-empty string: " + propertyName);
        }
        return element.GetString()!;
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case. The value comes back lowercased, so two
    /// spellings of one hash compare equal.
    /// </summary>
    internal static string RequiredSha256(JsonElement parent, string propertyName)
    {
        var value = RequiredString(parent, propertyName);
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("Runtime JSON property must be a SHA-256 value: " + propertyName);
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// A number that is fractional or outside Int32 range fails TryGetInt32. Zero and negatives are
    /// refused as well.
    /// </summary>
    internal static int RequiredPositiveInt32(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var element)
            || !element.TryGetInt32(out var value)
            || value <= 0)
        {
            throw new InvalidOperationException("Runtime JSON property must be a positive integer: " + propertyName);
        }
        return value;
    }

    /// <summary>
    /// Same rule over the Int64 range, used for byte sizes.
    /// </summary>
    internal static long RequiredPositiveInt64(JsonElement parent, string propertyName)
    {
        if (!parent.TryGetProperty(propertyName, out var element)
            || !element.TryGetInt64(out var value)
            || value <= 0)
        {
            throw new InvalidOperationException("Runtime JSON property must be a positive integer: " + propertyName);
        }
        return value;
    }
}
