/*
 * Fetches a channel's release descriptor from a runtime API, then reuses the cached install,
 * applies an incremental update asset by asset, or downloads and installs the full package.
 * RefreshAsync drives that sequence: it gets the descriptor, then the manifest, then hands off to
 * one of three RuntimePackageInstaller paths and records the outcome in LastDisposition and the
 * byte counters. Every request goes through ResolveRuntimeUri, which keeps it on the configured
 * origin under api/runtime/, and each request carries the runtime token header. Downloads are
 * capped in size, and file downloads must match a declared size and SHA-256 before they are
 * accepted.
 */
using System.Text;
using Godot;

namespace MisaDex.AssetSystem.Runtime;

public sealed class RuntimeContentUpdater : System.IDisposable
{
    /// <summary>
    /// Descriptor and manifest are buffered in memory, so they take small int caps. The package and
    /// each incremental asset are streamed to disk, and their long caps are compared with long
    /// declared sizes.
    /// </summary>
    private const int MaxDescriptorBytes = 64 * 1024;
    private const int MaxManifestBytes = 4 * 1024 * 1024;
    private const long MaxPackageBytes = 512L * 1024 * 1024;
    private const long MaxAssetBytes = 80L * 1024 * 1024;
    private readonly System.Uri _baseUri;
    private readonly string _runtimeToken;
    private readonly string _cacheRoot;
    private readonly System.Net.Http.HttpClient _httpClient;
    private readonly bool _ownsHttpClient;

    /// <summary>
    /// These three are reset at the start of each RefreshAsync and set only on a successful return,
    /// so after an exception they read None and 0.
    /// </summary>
    public RuntimeRefreshDisposition LastDisposition { get; private set; }
    public long LastIncrementalReusedBytes { get; private set; }
    public long LastIncrementalDownloadedBytes { get; private set; }

    /// <summary>
    /// This constructor creates its own HttpClient and marks it owned, so Dispose releases it.
    /// </summary>
    public RuntimeContentUpdater(string baseUrl, string runtimeToken, string cacheRoot = "user://cache/runtime")
        : this(baseUrl, runtimeToken, cacheRoot, new System.Net.Http.HttpClient(), ownsHttpClient: true)
    {
    }

    /// <summary>
    /// Injected clients default to not owned, so Dispose leaves them to the caller. The Timeout set
    /// below still changes the shared client. HttpClient refuses a Timeout change after it has sent
    /// a request, so the client must be unused when passed in.
    /// </summary>
    internal RuntimeContentUpdater(
        string baseUrl,
        string runtimeToken,
        string cacheRoot,
        System.Net.Http.HttpClient httpClient,
        bool ownsHttpClient = false)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(runtimeToken);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
        System.ArgumentNullException.ThrowIfNull(httpClient);
        _baseUri = new System.Uri(baseUrl.TrimEnd('/') + "/", System.UriKind.Absolute);
        _runtimeToken = runtimeToken;
        _cacheRoot = cacheRoot.StartsWith("user://", System.StringComparison.Ordinal)
            ? ProjectSettings.GlobalizePath(cacheRoot)
            : System.IO.Path.GetFullPath(cacheRoot);
        _httpClient = httpClient;
        _ownsHttpClient = ownsHttpClient;
        _httpClient.Timeout = System.TimeSpan.FromMinutes(10);
    }

    public async System.Threading.Tasks.Task<RuntimeContentSnapshot> RefreshAsync(
        string channel = "test",
        System.Threading.CancellationToken cancellationToken = default)
    {
        LastDisposition = RuntimeRefreshDisposition.None;
        LastIncrementalReusedBytes = 0L;
        LastIncrementalDownloadedBytes = 0L;
        var descriptorBytes = await DownloadAsync(
            $"api/runtime/channels/{System.Uri.EscapeDataString(channel)}",
            MaxDescriptorBytes,
            cancellationToken).ConfigureAwait(false);
        // The channel echoed in the descriptor must match the requested one exactly, ordinal and
        // case-sensitive, before the descriptor drives anything.
        var descriptor = RuntimeReleaseDescriptor.Parse(Encoding.UTF8.GetString(descriptorBytes));
        if (!string.Equals(descriptor.Channel, channel, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("Runtime channel response does not match request.");
        }
        // The installer decides from the descriptor and the cache alone whether a download is
        // needed. When it reports a rollback it declined, the disposition records that instead of
        // CurrentReused.
        if (RuntimePackageInstaller.TryUseCurrentWithoutDownload(
            descriptor,
            _cacheRoot,
            out var current,
            out var serverRollbackIgnored))
        {
            LastDisposition = serverRollbackIgnored
                ? RuntimeRefreshDisposition.ServerRollbackIgnored
                : RuntimeRefreshDisposition.CurrentReused;
            return current;
        }

        // The manifest URL comes from the server, but ResolveRuntimeUri still confines it to the
        // runtime API origin.
        var manifestBytes = await DownloadAsync(
            descriptor.Manifest.Url,
            MaxManifestBytes,
            cancellationToken).ConfigureAwait(false);
        // The manifest is verified against the descriptor before its schema version is trusted to
        // pick a path.
        var incomingManifest = RuntimePackageInstaller.ParseAndVerifyManifest(descriptor, manifestBytes);
        // The incremental path needs schema 2 or later and a loadable base install. If the
        // incremental install throws, the exception propagates and there is no fallback to the
        // full package.
        if (incomingManifest.SchemaVersion >= 2 &&
            RuntimePackageInstaller.TryLoadIncrementalBase(_cacheRoot, out var incrementalBase))
        {
            // The installer picks each destination path and calls back here, so each asset
            // download gets its size, hash and cleanup checks.
            var incremental = await RuntimePackageInstaller.InstallIncrementalAsync(
                descriptor,
                manifestBytes,
                incrementalBase,
                _cacheRoot,
                (asset, destinationPath, downloadCancellationToken) => DownloadAssetFileAsync(
                    asset,
                    destinationPath,
                    downloadCancellationToken),
                cancellationToken).ConfigureAwait(false);
            LastIncrementalReusedBytes = incremental.ReusedBytes;
            LastIncrementalDownloadedBytes = incremental.DownloadedBytes;
            LastDisposition = RuntimeRefreshDisposition.HigherSequenceIncrementalInstalled;
            return incremental.Snapshot;
        }
        // The 32-hex-digit GUID name makes the CreateNew open in DownloadFileAsync effectively
        // collision-free. The finally block deletes the temp package whether Install succeeds,
        // fails or is cancelled.
        var downloadRoot = System.IO.Path.Combine(_cacheRoot, "downloads");
        System.IO.Directory.CreateDirectory(downloadRoot);
        var packagePath = System.IO.Path.Combine(downloadRoot, $"{System.Guid.NewGuid():N}.tmp");
        try
        {
            await DownloadFileAsync(
                descriptor.Package.Url,
                descriptor.Package,
                packagePath,
                MaxPackageBytes,
                cancellationToken).ConfigureAwait(false);
            var installed = RuntimePackageInstaller.Install(descriptor, manifestBytes, packagePath, _cacheRoot);
            LastDisposition = RuntimeRefreshDisposition.HigherSequenceInstalled;
            return installed;
        }
        finally
        {
            if (System.IO.File.Exists(packagePath))
            {
                System.IO.File.Delete(packagePath);
            }
        }
    }

    /// <summary>
    /// Streams one manifest asset to the installer's path and rejects it unless its byte count and
    /// lowercase SHA-256 match the manifest entry.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadAssetFileAsync(
        RuntimeAssetEntry asset,
        string destinationPath,
        System.Threading.CancellationToken cancellationToken)
    {
        // An asset without its own URL cannot be fetched incrementally. Throwing here aborts the
        // whole incremental install.
        if (string.IsNullOrWhiteSpace(asset.ResourceUrl))
        {
            throw new System.InvalidOperationException("Runtime asset does not provide an incremental URL: " + asset.AssetKey);
        }
        // The declared size is checked against the 80 MiB cap before any request is sent.
        if (asset.SizeBytes > MaxAssetBytes)
        {
            throw new System.InvalidOperationException("Runtime asset exceeds the incremental size limit: " + asset.AssetKey);
        }
        var uri = ResolveRuntimeUri(asset.ResourceUrl);
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri);
        request.Headers.Add("X-AlbeNia-Runtime-Token", _runtimeToken);
        using var response = await _httpClient.SendAsync(
            request,
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A Content-Length is only checked when the server sends one. Without it, the read loop
        // below enforces the size.
        if (response.Content.Headers.ContentLength is long reportedLength &&
            reportedLength != asset.SizeBytes)
        {
            throw new System.InvalidOperationException("Runtime asset length differs from Manifest: " + asset.AssetKey);
        }
        // Any failure in the block, including a hash mismatch or cancellation, deletes the partial
        // file and rethrows, so the installer never sees an unverified asset.
        try
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new System.IO.FileStream(
                destinationPath,
                System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None,
                81920,
                System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);
            using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            long totalBytes = 0L;
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                totalBytes += read;
                // The check runs before the chunk is written. With a declared size of 1000, chunks
                // of 800 then 300 give 1100, which throws before the second chunk reaches disk.
                if (totalBytes > asset.SizeBytes || totalBytes > MaxAssetBytes)
                {
                    throw new System.InvalidOperationException("Runtime asset exceeds its trusted size: " + asset.AssetKey);
                }
                digest.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            // A body that ends early passes the loop, so short responses are caught here.
            if (totalBytes != asset.SizeBytes)
            {
                throw new System.InvalidOperationException("Runtime asset size differs from Manifest: " + asset.AssetKey);
            }
            // ToHexString yields uppercase, so it is lowered. The manifest hash therefore has to
            // be lowercase hex to pass the ordinal comparison.
            var actual = System.Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
            if (!string.Equals(actual, asset.Sha256, System.StringComparison.Ordinal))
            {
                throw new System.InvalidOperationException("Runtime asset SHA-256 differs from Manifest: " + asset.AssetKey);
            }
        }
        catch
        {
            if (System.IO.File.Exists(destinationPath))
            {
                System.IO.File.Delete(destinationPath);
            }
            throw;
        }
    }

    /// <summary>
    /// Only a client built by the public constructor is disposed.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    /// <summary>
    /// Buffers a small response fully in memory up to maximumBytes; RefreshAsync uses it for the
    /// descriptor and the manifest.
    /// </summary>
    private async System.Threading.Tasks.Task<byte[]> DownloadAsync(
        string relativeOrAbsoluteUrl,
        int maximumBytes,
        System.Threading.CancellationToken cancellationToken)
    {
        var uri = ResolveRuntimeUri(relativeOrAbsoluteUrl);
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri);
        request.Headers.Add("X-AlbeNia-Runtime-Token", _runtimeToken);
        using var response = await _httpClient.SendAsync(
            request,
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length over the cap fails before any body is read. A length under the cap is
        // not trusted, and the loop still counts bytes.
        if (response.Content.Headers.ContentLength is long reportedLength && reportedLength > maximumBytes)
        {
            throw new System.InvalidOperationException("Runtime response exceeds the configured size limit.");
        }
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var output = new System.IO.MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            // With a 65536 cap, chunks of 60000 then 8000 reach 68000 and throw before the second
            // chunk is copied.
            if (output.Length + read > maximumBytes)
            {
                throw new System.InvalidOperationException("Runtime response exceeds the configured size limit.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Streams the full package to destinationPath and checks it against the descriptor's size and
    /// SHA-256. It has no cleanup of its own: the caller's finally deletes a partial file once this
    /// method's streams are disposed.
    /// </summary>
    private async System.Threading.Tasks.Task DownloadFileAsync(
        string relativeOrAbsoluteUrl,
        RuntimeIntegrityDescriptor integrity,
        string destinationPath,
        long maximumBytes,
        System.Threading.CancellationToken cancellationToken)
    {
        // An over-cap declared size is rejected before the network is touched, so the streaming
        // checks below only compare against a size that fits the cap.
        if (integrity.SizeBytes > maximumBytes)
        {
            throw new System.InvalidOperationException("Runtime Package exceeds the configured size limit.");
        }
        var uri = ResolveRuntimeUri(relativeOrAbsoluteUrl);
        using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri);
        request.Headers.Add("X-AlbeNia-Runtime-Token", _runtimeToken);
        using var response = await _httpClient.SendAsync(
            request,
            System.Net.Http.HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The reported length must equal the declared size, not merely fit under the cap.
        if (response.Content.Headers.ContentLength is long reportedLength &&
            (reportedLength != integrity.SizeBytes || reportedLength > maximumBytes))
        {
            throw new System.InvalidOperationException("Runtime Package length differs from the trusted descriptor.");
        }
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var output = new System.IO.FileStream(
            destinationPath,
            System.IO.FileMode.CreateNew,
            System.IO.FileAccess.Write,
            System.IO.FileShare.None,
            bufferSize: 81920,
            options: System.IO.FileOptions.SequentialScan | System.IO.FileOptions.Asynchronous);
        using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long totalBytes = 0L;
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            totalBytes += read;
            // The running total is checked before hashing and writing, so a body longer than
            // declared never gets past the declared size on disk.
            if (totalBytes > maximumBytes || totalBytes > integrity.SizeBytes)
            {
                throw new System.InvalidOperationException("Runtime Package exceeds the trusted size boundary.");
            }
            digest.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        // Catches a body that ended early, which the loop cannot detect.
        if (totalBytes != integrity.SizeBytes)
        {
            throw new System.InvalidOperationException("Runtime Package size differs from the trusted descriptor.");
        }
        // The descriptor's Sha256 must be lowercase hex for this ordinal comparison to succeed.
        var actual = System.Convert.ToHexString(digest.GetHashAndReset()).ToLowerInvariant();
        if (!string.Equals(actual, integrity.Sha256, System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("Runtime Package SHA-256 differs from the trusted descriptor.");
        }
    }

    private System.Uri ResolveRuntimeUri(string relativeOrAbsoluteUrl)
    {
        // A leading slash is trimmed so the path resolves under the base path instead of replacing
        // it. An absolute URL passes through unchanged and must then match the base scheme, host
        // and port, with a path starting with the base path and "api/runtime/".
        var uri = new System.Uri(_baseUri, relativeOrAbsoluteUrl.TrimStart('/'));
        if (!string.Equals(uri.Scheme, _baseUri.Scheme, System.StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, _baseUri.Host, System.StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _baseUri.Port ||
            !uri.AbsolutePath.StartsWith(_baseUri.AbsolutePath + "api/runtime/", System.StringComparison.Ordinal))
        {
            throw new System.InvalidOperationException("Runtime download URL must remain on the configured Runtime API origin.");
        }
        return uri;
    }
}
