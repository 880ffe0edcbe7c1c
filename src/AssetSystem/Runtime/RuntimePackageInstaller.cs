/*
 * Installs verified release content into a local cache and reports which installed release is
 * current. A release descriptor carries the SHA-256 and size of a manifest and a package. The
 * manifest bytes and the package are checked against it before anything is unpacked. Content is
 * then built in a GUID-named folder under temp, either by extracting the package zip or, in the
 * incremental path, by copying matching files from the previous snapshot or downloading them.
 * Every file is hashed, and the folder is moved to snapshots/<releaseId>. Only after that move is
 * current.json rewritten, and LoadCurrent, TryUseCurrentWithoutDownload and PruneCache read that
 * pointer and the snapshots layout back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MisaDex.AssetSystem.Runtime
{
    /// <summary>
    /// Expected integrity of one file: its hex SHA-256 and exact byte length. Verification compares
    /// the hash as lowercase hex with an ordinal comparison, so an uppercase Sha256 never matches.
    /// Url is not read by the checks in this class.
    /// </summary>
    public sealed class RuntimeIntegrityDescriptor { public required string Url { get; init; } public required string Sha256 { get; init; } public required long SizeBytes { get; init; } }

    /// <summary>
    /// Server-side description of one release on a channel, with the integrity of its manifest and
    /// its package.
    /// </summary>
    public sealed class RuntimeReleaseDescriptor
    {
        public required string Channel { get; init; }
        public required string ReleaseId { get; init; }
        /// <summary>
        /// Per-channel ordering number. TryUseCurrentWithoutDownload compares it with the cached
        /// pointer to decide between installing a newer release, keeping the current one, or
        /// ignoring a rollback.
        /// </summary>
        public required int Sequence { get; init; }
        public required RuntimeIntegrityDescriptor Manifest { get; init; }
        public required RuntimeIntegrityDescriptor Package { get; init; }

        /// <summary>
        /// Throws on null or whitespace input before parsing. JsonDocument.Parse throws
        /// JsonException on malformed JSON, and each field is read through the RuntimeJson helpers.
        /// </summary>
        public static RuntimeReleaseDescriptor Parse(string json)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(json);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            return new RuntimeReleaseDescriptor
            {
                Channel = RuntimeJson.RequiredString(root, "channel"),
                ReleaseId = RuntimeJson.RequiredString(root, "release_id"),
                Sequence = RuntimeJson.RequiredPositiveInt32(root, "sequence"),
                Manifest = RuntimeJson.ParseIntegrity(root, "manifest"),
                Package = RuntimeJson.ParseIntegrity(root, "package")
            };
        }
    }

    public static class RuntimePackageInstaller
    {
        /// <summary>
        /// Profile names are matched exactly by VerifyContract. Each profile selects an allowed set
        /// of (type, format, MIME) tuples and a per-asset byte cap.
        /// </summary>
        private const string PngProfile = "godot-windows-png-v1";
        private const string RuntimeV2Profile = "godot-windows-runtime-v2";
        /// <summary>
        /// 20 MiB = 20,971,520 bytes. This cap applies to each PNG-profile asset.
        /// </summary>
        private const long PngMaxAssetBytes = 20 * 1024 * 1024;
        private const long RuntimeV2MaxAssetBytes = 80 * 1024 * 1024;
        /// <summary>
        /// 512 MiB = 536,870,912 bytes. It caps both the declared package size and the running
        /// total of manifest asset sizes.
        /// </summary>
        private const long MaxPackageBytes = 512L * 1024 * 1024;

        /// <summary>
        /// Writes the package bytes to downloads/&lt;guid&gt;.tmp and delegates to the path
        /// overload. The finally block removes the temp file whether the install succeeds or
        /// throws, including when the inner call rejects a null descriptor.
        /// </summary>
        public static RuntimeContentSnapshot Install(
            RuntimeReleaseDescriptor descriptor,
            byte[] manifestBytes,
            byte[] packageBytes,
            string cacheRoot)
        {
            ArgumentNullException.ThrowIfNull(packageBytes);
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            var fullCacheRoot = Path.GetFullPath(cacheRoot);
            var downloadsRoot = Path.Combine(fullCacheRoot, "downloads");
            Directory.CreateDirectory(downloadsRoot);
            var tempPath = Path.Combine(downloadsRoot, $"{Guid.NewGuid():N}.tmp");
            try { File.WriteAllBytes(tempPath, packageBytes); return Install(descriptor, manifestBytes, tempPath, fullCacheRoot); }
            finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }

        /// <summary>
        /// Checks the package file hash and the manifest (hash, parse, contract) before any
        /// snapshot directory is created. A bad download therefore leaves the snapshots folder
        /// untouched.
        /// </summary>
        public static RuntimeContentSnapshot Install(
            RuntimeReleaseDescriptor descriptor,
            byte[] manifestBytes,
            string packagePath,
            string cacheRoot)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(manifestBytes);
            ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            VerifyFile(packagePath, descriptor.Package, "Package");
            var manifest = ParseAndVerifyManifest(descriptor, manifestBytes);
            var fullCacheRoot = Path.GetFullPath(cacheRoot);
            var snapshotsRoot = Path.Combine(fullCacheRoot, "snapshots");
            var tempRoot = Path.Combine(fullCacheRoot, "temp");
            Directory.CreateDirectory(snapshotsRoot);
            Directory.CreateDirectory(tempRoot);
            var finalRoot = GetSnapshotRoot(snapshotsRoot, descriptor.ReleaseId);
            // A snapshot for this release ID already exists, for example from an earlier install.
            // It is re-verified instead of rebuilt.
            if (Directory.Exists(finalRoot))
            {
                // ReadAllBytes throws if the cached manifest is missing. An incremental install
                // leaves no package.zip, so the verified package fills it in.
                VerifyBytes(File.ReadAllBytes(Path.Combine(finalRoot, "manifest.json")), descriptor.Manifest, "Cached Manifest");
                if (!File.Exists(Path.Combine(finalRoot, "package.zip"))) File.Copy(packagePath, Path.Combine(finalRoot, "package.zip"));
                // Runs even right after the copy above, so a cached zip that was present but
                // altered is rejected.
                VerifyFile(Path.Combine(finalRoot, "package.zip"), descriptor.Package, "Cached Package");
                // Re-hashes every manifest asset under content, so a corrupted earlier install
                // throws here instead of becoming current.
                ValidateInstalledSnapshot(finalRoot, manifest);
                SwitchCurrent(fullCacheRoot, descriptor);
                return new RuntimeContentSnapshot(descriptor.Channel, descriptor.ReleaseId, descriptor.Sequence, finalRoot, manifest.Assets);
            }
            // Staging under the same cache root keeps the later Directory.Move on one volume. If
            // another install created finalRoot in the meantime, that move throws, and the catch
            // removes this staging folder.
            var temporaryRoot = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryRoot);
            try
            {
                File.WriteAllBytes(Path.Combine(temporaryRoot, "manifest.json"), manifestBytes);
                var temporaryPackage = Path.Combine(temporaryRoot, "package.zip");
                File.Copy(packagePath, temporaryPackage);
                // Only entries listed in the manifest are extracted, and each one is hashed as it
                // is written.
                ExtractAndVerify(temporaryPackage, Path.Combine(temporaryRoot, "content"), manifest);
                // The snapshot is moved into place before current.json is switched, so the pointer
                // never names a folder that is not yet complete.
                Directory.Move(temporaryRoot, finalRoot);
                SwitchCurrent(fullCacheRoot, descriptor);
                return new RuntimeContentSnapshot(descriptor.Channel, descriptor.ReleaseId, descriptor.Sequence, finalRoot, manifest.Assets);
            }
            catch { if (Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, true); throw; }
        }

        /// <summary>
        /// Rebuilds a descriptor from current.json and runs the same manifest hash, contract and
        /// per-asset hash checks as an install. Every load reads every asset file. It throws
        /// instead of returning partial data if the pointer, manifest or any file is missing or
        /// differs.
        /// </summary>
        public static RuntimeContentSnapshot LoadCurrent(string cacheRoot)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            var fullCacheRoot = Path.GetFullPath(cacheRoot);
            var pointer = RuntimeCurrentPointer.Parse(File.ReadAllText(Path.Combine(fullCacheRoot, "current.json")));
            var finalRoot = GetSnapshotRoot(Path.Combine(fullCacheRoot, "snapshots"), pointer.ReleaseId);
            var manifestBytes = File.ReadAllBytes(Path.Combine(finalRoot, "manifest.json"));
            var descriptor = pointer.ToDescriptor();
            VerifyBytes(manifestBytes, descriptor.Manifest, "Cached Manifest");
            // Schema 2 pointers, written by the incremental path, have no package.zip to check.
            if (pointer.PackageCached) VerifyFile(Path.Combine(finalRoot, "package.zip"), descriptor.Package, "Cached Package");
            var manifest = RuntimeReleaseManifest.Parse(Encoding.UTF8.GetString(manifestBytes));
            VerifyContract(descriptor, manifest);
            ValidateInstalledSnapshot(finalRoot, manifest);
            return new RuntimeContentSnapshot(pointer.Channel, pointer.ReleaseId, pointer.Sequence, finalRoot, manifest.Assets);
        }


        /// <summary>
        /// Returns false for I/O, access, JSON and InvalidOperationException failures, including a
        /// missing current.json (FileNotFoundException is an IOException). Any other exception type
        /// propagates. On success it pairs the current snapshot with its parsed manifest for
        /// InstallIncrementalAsync.
        /// </summary>
        internal static bool TryLoadIncrementalBase(string cacheRoot, out RuntimeIncrementalBase? incrementalBase)
        {
            incrementalBase = null;
            try
            {
                var snapshot = LoadCurrent(cacheRoot);
                var manifest = RuntimeReleaseManifest.Parse(File.ReadAllText(Path.Combine(snapshot.RootDirectory, "manifest.json")));
                incrementalBase = new RuntimeIncrementalBase(snapshot, manifest);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// The bytes are hashed before parsing, so the parser only ever sees the exact manifest the
        /// descriptor names.
        /// </summary>
        internal static RuntimeReleaseManifest ParseAndVerifyManifest(RuntimeReleaseDescriptor descriptor, byte[] manifestBytes)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(manifestBytes);
            VerifyBytes(manifestBytes, descriptor.Manifest, "Manifest");
            var manifest = RuntimeReleaseManifest.Parse(Encoding.UTF8.GetString(manifestBytes));
            VerifyContract(descriptor, manifest);
            return manifest;
        }

        /// <summary>
        /// Builds a snapshot file by file instead of from a package. An asset whose (SHA-256, size)
        /// already exists in the base snapshot is copied from there, and any other asset is written
        /// by the downloadAsset delegate to the given destination path. It returns the bytes reused
        /// and downloaded, counted from manifest sizes.
        /// </summary>
        internal static async Task<RuntimeIncrementalInstallResult> InstallIncrementalAsync(
            RuntimeReleaseDescriptor descriptor,
            byte[] manifestBytes,
            RuntimeIncrementalBase? incrementalBase,
            string cacheRoot,
            Func<RuntimeAssetEntry, string, CancellationToken, Task> downloadAsset,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            ArgumentNullException.ThrowIfNull(manifestBytes);
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            ArgumentNullException.ThrowIfNull(downloadAsset);
            var manifest = ParseAndVerifyManifest(descriptor, manifestBytes);
            // Schema 1 manifests are rejected, so they can only be installed through the package
            // path.
            if (manifest.SchemaVersion < 2) throw new InvalidOperationException("Incremental installation requires Runtime Manifest schema V2.");
            var absoluteCacheRoot = Path.GetFullPath(cacheRoot);
            var snapshotsRoot = Path.Combine(absoluteCacheRoot, "snapshots");
            var temporaryRoot = Path.Combine(absoluteCacheRoot, "temp");
            Directory.CreateDirectory(snapshotsRoot);
            Directory.CreateDirectory(temporaryRoot);
            var finalRoot = GetSnapshotRoot(snapshotsRoot, descriptor.ReleaseId);
            // Already installed: re-verify and switch the pointer. No bytes are reported as reused
            // or downloaded.
            if (Directory.Exists(finalRoot))
            {
                VerifyBytes(File.ReadAllBytes(Path.Combine(finalRoot, "manifest.json")), descriptor.Manifest, "Cached Manifest");
                ValidateInstalledSnapshot(finalRoot, manifest);
                SwitchCurrent(absoluteCacheRoot, descriptor, packageCached: false);
                return new RuntimeIncrementalInstallResult(new RuntimeContentSnapshot(descriptor.Channel, descriptor.ReleaseId, descriptor.Sequence, finalRoot, manifest.Assets), 0, 0);
            }
            // Keyed by content identity, not by path. First() keeps ToDictionary from throwing
            // when the base holds identical files under several paths. For example, if a.png and
            // b.png share a hash and size, a new asset with that identity copies from a.png. A
            // null base gives an empty dictionary, so every asset is downloaded.
            var candidatesByIdentity = incrementalBase?.Manifest.Assets.Values
                .GroupBy(asset => (asset.Sha256, asset.SizeBytes))
                .ToDictionary(group => group.Key, group => group.First())
                ?? [];
            var temporarySnapshot = Path.Combine(temporaryRoot, Guid.NewGuid().ToString("N"));
            var contentRoot = Path.Combine(temporarySnapshot, "content");
            Directory.CreateDirectory(contentRoot);
            long reusedBytes = 0, downloadedBytes = 0;
            try
            {
                File.WriteAllBytes(Path.Combine(temporarySnapshot, "manifest.json"), manifestBytes);
                // Sorting gives a repeatable order of copies and downloads across runs.
                foreach (var asset in manifest.Assets.Values.OrderBy(entry => entry.AssetKey))
                {
                    // Cancellation is checked between assets, and the token is also passed into
                    // the download delegate. The resulting OperationCanceledException reaches the
                    // catch, which removes the staging folder.
                    cancellationToken.ThrowIfCancellationRequested();
                    var destination = SafeDestination(contentRoot, asset.PackagePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (candidatesByIdentity.TryGetValue((asset.Sha256, asset.SizeBytes), out var candidate))
                    {
                        // incrementalBase is non-null here because the dictionary is empty
                        // otherwise. The source uses the candidate's own PackagePath, which may
                        // differ from the new asset's path, and is still confined to the base
                        // content folder.
                        var source = SafeDestination(Path.Combine(incrementalBase!.Snapshot.RootDirectory, "content"), candidate.PackagePath);
                        File.Copy(source, destination);
                        // Counts the manifest size, not the copied length. VerifyFile below throws
                        // if the two differ.
                        reusedBytes += asset.SizeBytes;
                    }
                    else
                    {
                        await downloadAsset(asset, destination, cancellationToken).ConfigureAwait(false);
                        downloadedBytes += asset.SizeBytes;
                    }
                    // Checks copied and downloaded files alike, so a delegate that writes wrong or
                    // truncated bytes aborts the whole install.
                    VerifyFile(destination, asset);
                }
                // Hashes every file once more in place before the move.
                ValidateInstalledSnapshot(temporarySnapshot, manifest);
                Directory.Move(temporarySnapshot, finalRoot);
                SwitchCurrent(absoluteCacheRoot, descriptor, packageCached: false);
                return new RuntimeIncrementalInstallResult(new RuntimeContentSnapshot(descriptor.Channel, descriptor.ReleaseId, descriptor.Sequence, finalRoot, manifest.Assets), reusedBytes, downloadedBytes);
            }
            catch { if (Directory.Exists(temporarySnapshot)) Directory.Delete(temporarySnapshot, true); throw; }
        }

        /// <summary>
        /// Decides whether the cached current release can serve the server's descriptor without a
        /// download. It returns false when there is no pointer, the pointer cannot be read, the
        /// channel differs, or the server sequence is newer. Example with a pointer at sequence 7:
        /// server 8 returns false; server 7 with the same identity returns true; server 5 returns
        /// true and sets serverRollbackIgnored.
        /// </summary>
        public static bool TryUseCurrentWithoutDownload(
            RuntimeReleaseDescriptor serverDescriptor,
            string cacheRoot,
            out RuntimeContentSnapshot? snapshot,
            out bool serverRollbackIgnored)
        {
            ArgumentNullException.ThrowIfNull(serverDescriptor);
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            snapshot = null;
            serverRollbackIgnored = false;
            var fullCacheRoot = Path.GetFullPath(cacheRoot);
            var currentPointerPath = Path.Combine(fullCacheRoot, "current.json");
            if (!File.Exists(currentPointerPath)) return false;
            RuntimeCurrentPointer pointer;
            try { pointer = RuntimeCurrentPointer.Parse(File.ReadAllText(currentPointerPath)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return false; }
            if (!string.Equals(pointer.Channel, serverDescriptor.Channel, StringComparison.Ordinal)) return false;
            // A release ID is bound to one sequence, so the same ID with any other sequence
            // throws, even if that sequence is newer.
            if (string.Equals(pointer.ReleaseId, serverDescriptor.ReleaseId, StringComparison.Ordinal) && pointer.Sequence != serverDescriptor.Sequence)
                throw new InvalidOperationException("Runtime channel changed the sequence of an immutable Release.");
            if (serverDescriptor.Sequence > pointer.Sequence) return false;
            // An equal sequence must describe the identical release. A lower one is an older
            // server release, which is ignored in favor of the local one.
            if (serverDescriptor.Sequence == pointer.Sequence) VerifyImmutableReleaseIdentity(pointer, serverDescriptor);
            else serverRollbackIgnored = true;
            // LoadCurrent is not wrapped in a catch, so corruption in the cached snapshot throws
            // here even after the checks above passed.
            snapshot = LoadCurrent(fullCacheRoot);
            return true;
        }

        /// <summary>
        /// Keeps only the snapshot named by currentReleaseId and empties downloads and temp. It
        /// does not read current.json, so the caller must pass the release ID that is actually
        /// current.
        /// </summary>
        public static void PruneCache(string cacheRoot, string currentReleaseId)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);
            ArgumentException.ThrowIfNullOrWhiteSpace(currentReleaseId);
            var fullCacheRoot = Path.GetFullPath(cacheRoot);
            var snapshotsRoot = Path.Combine(fullCacheRoot, "snapshots");
            var currentSnapshot = GetSnapshotRoot(snapshotsRoot, currentReleaseId);
            // Refusing here avoids deleting every snapshot when the given ID has no folder.
            if (!Directory.Exists(currentSnapshot)) throw new InvalidOperationException("Current Runtime snapshot is missing; cache cleanup was refused.");
            if (Directory.Exists(snapshotsRoot))
            {
                foreach (var directory in Directory.EnumerateDirectories(snapshotsRoot))
                {
                    var fullDirectory = Path.GetFullPath(directory);
                    // Both sides are full paths, and the match ignores case, so a folder differing
                    // from the current one only in case is kept.
                    if (!string.Equals(fullDirectory, currentSnapshot, StringComparison.OrdinalIgnoreCase)) DeleteDirectory(fullDirectory);
                }
            }
            DeleteDirectoryContents(Path.Combine(fullCacheRoot, "downloads"));
            DeleteDirectoryContents(Path.Combine(fullCacheRoot, "temp"));
        }

        /// <summary>
        /// Rules a manifest must satisfy against its descriptor: same channel, release ID and
        /// sequence; the same package hash and size; at least one asset; and profile limits. For
        /// example, under the PNG profile, 26 assets of 20 MiB each reach 520 MiB and throw on the
        /// 26th asset, since 25 of them total 500 MiB.
        /// </summary>
        private static void VerifyContract(RuntimeReleaseDescriptor descriptor, RuntimeReleaseManifest manifest)
        {
            if (!string.Equals(descriptor.ReleaseId, manifest.ReleaseId, StringComparison.Ordinal) ||
                !string.Equals(descriptor.Channel, manifest.Channel, StringComparison.Ordinal) ||
                descriptor.Sequence != manifest.Sequence)
                throw new InvalidOperationException("Runtime descriptor and Manifest identity differ.");
            if (!string.Equals(descriptor.Package.Sha256, manifest.Package.Sha256, StringComparison.Ordinal) ||
                descriptor.Package.SizeBytes != manifest.Package.SizeBytes)
                throw new InvalidOperationException("Runtime descriptor and Manifest package integrity differ.");
            if (manifest.Assets.Count == 0) throw new InvalidOperationException("Runtime Manifest contains no assets.");
            if (descriptor.Package.SizeBytes > MaxPackageBytes) throw new InvalidOperationException("Runtime Package exceeds the supported size limit.");
            // Tuple lookups use the default ordinal, case-sensitive string equality, so "PNG" or
            // "Image/PNG" are rejected. Any profile name not listed throws.
            var (supportedResources, maxAssetBytes) = manifest.RuntimeProfile switch
            {
                PngProfile => (new HashSet<(string Type, string Format, string MimeType)> { ("image", "png", "image/png") }, PngMaxAssetBytes),
                RuntimeV2Profile => (new HashSet<(string, string, string)> { ("image", "png", "image/png"), ("video", "ogv", "video/ogg"), ("audio", "mp3", "audio/mpeg"), ("audio", "wav", "audio/wav"), ("image", "gifanim", "application/vnd.albenia.gif-animation+zip"), ("model", "glb", "model/gltf-binary") }, RuntimeV2MaxAssetBytes),
                _ => throw new InvalidOperationException($"Unsupported Runtime Profile: {manifest.RuntimeProfile}")
            };
            long totalBytes = 0;
            foreach (var asset in manifest.Assets.Values)
            {
                if (!supportedResources.Contains((asset.Type, asset.Format, asset.MimeType)))
                    throw new InvalidOperationException($"Runtime Profile rejects the resource contract: {asset.AssetKey}");
                if (asset.SizeBytes > maxAssetBytes)
                    throw new InvalidOperationException($"Runtime Profile rejects the resource size: {asset.AssetKey}");
                // checked makes an overflowing sum throw OverflowException instead of wrapping to
                // a small total that would pass the limit.
                totalBytes = checked(totalBytes + asset.SizeBytes);
                if (totalBytes > MaxPackageBytes) throw new InvalidOperationException("Runtime Manifest asset total exceeds the supported size limit.");
            }
        }

        /// <summary>
        /// A reused sequence must carry the same release ID and identical manifest and package hash
        /// and size.
        /// </summary>
        private static void VerifyImmutableReleaseIdentity(RuntimeCurrentPointer pointer, RuntimeReleaseDescriptor descriptor)
        {
            if (!string.Equals(pointer.ReleaseId, descriptor.ReleaseId, StringComparison.Ordinal) ||
                pointer.Sequence != descriptor.Sequence ||
                !IntegrityMatches(pointer.Manifest, descriptor.Manifest) ||
                !IntegrityMatches(pointer.Package, descriptor.Package))
                throw new InvalidOperationException("Runtime channel reused a sequence with different immutable Release identity.");
        }

        private static bool IntegrityMatches(RuntimeIntegrityDescriptor left, RuntimeIntegrityDescriptor right)
            => left.SizeBytes == right.SizeBytes && string.Equals(left.Sha256, right.Sha256, StringComparison.Ordinal);

        /// <summary>
        /// Leaves the directory itself in place. Files are deleted first, then each subdirectory
        /// through DeleteDirectory.
        /// </summary>
        private static void DeleteDirectoryContents(string directory)
        {
            if (!Directory.Exists(directory)) return;
            foreach (var file in Directory.EnumerateFiles(directory)) File.Delete(file);
            foreach (var child in Directory.EnumerateDirectories(directory)) DeleteDirectory(child);
        }

        private static void DeleteDirectory(string directory)
        {
            // Never recurse through reparse points. Delete a link itself without traversing its target.
            var attributes = File.GetAttributes(directory);
            Directory.Delete(directory, recursive: !attributes.HasFlag(FileAttributes.ReparsePoint));
        }

        /// <summary>
        /// Every zip entry must name a manifest asset exactly (ordinal) and appear once. Its
        /// declared length must match before it is written, and the written file is hashed
        /// afterward. A folder entry such as "images/" is not an asset path, so it throws as
        /// unexpected. ToDictionary throws if the manifest lists two assets with the same
        /// PackagePath.
        /// </summary>
        private static void ExtractAndVerify(string packagePath, string contentRoot, RuntimeReleaseManifest manifest)
        {
            Directory.CreateDirectory(contentRoot);
            var expected = manifest.Assets.Values.ToDictionary(asset => asset.PackagePath, StringComparer.Ordinal);
            var found = new HashSet<string>(StringComparer.Ordinal);
            using var archive = ZipFile.OpenRead(packagePath);
            foreach (var entry in archive.Entries)
            {
                if (!expected.TryGetValue(entry.FullName, out var asset) || !found.Add(entry.FullName))
                    throw new InvalidOperationException($"Runtime Package contains an unexpected or duplicate entry: {entry.FullName}");
                // entry.Length is the size declared in the zip header. The VerifyFile call below
                // checks the bytes actually written.
                if (entry.Length != asset.SizeBytes) throw new InvalidOperationException($"Runtime Package entry size differs from Manifest: {asset.AssetKey}");
                var destination = SafeDestination(contentRoot, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using (var input = entry.Open())
                using (var output = File.Create(destination))
                {
                    input.CopyTo(output);
                }
                VerifyFile(destination, asset);
            }
            // found only holds expected keys, so equal counts mean every manifest asset was
            // present.
            if (found.Count != expected.Count) throw new InvalidOperationException("Runtime Package is missing Manifest assets.");
        }

        /// <summary>
        /// Converts forward slashes, resolves the full path, and requires it to lie strictly under
        /// contentRoot, compared case-insensitively. For example, "../manifest.json" resolves
        /// beside content and throws. An empty path resolves to the root itself, which lacks the
        /// trailing separator, so it also throws.
        /// </summary>
        private static string SafeDestination(string contentRoot, string packagePath)
        {
            var root = Path.GetFullPath(contentRoot) + Path.DirectorySeparatorChar;
            var destination = Path.GetFullPath(Path.Combine(contentRoot, packagePath.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Unsafe Runtime Package entry: {packagePath}");
            return destination;
        }

        /// <summary>
        /// A release ID must be 1–128 characters of ASCII letters, digits, '-', '.' or '_', and not
        /// "." or "..". For example "r-2.1_a" passes and "a/b" is rejected. The prefix check below
        /// is a second guard on the combined path.
        /// </summary>
        private static string GetSnapshotRoot(string snapshotsRoot, string releaseId)
        {
            if (string.IsNullOrWhiteSpace(releaseId) || releaseId.Length > 128 || releaseId is "." or ".." ||
                !releaseId.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'))
                throw new InvalidOperationException("Runtime Release ID is not safe for cache storage.");
            var root = Path.GetFullPath(snapshotsRoot);
            var snapshotRoot = Path.GetFullPath(Path.Combine(root, releaseId));
            if (!snapshotRoot.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Runtime Release cache path escapes the snapshots root.");
            return snapshotRoot;
        }

        /// <summary>
        /// Checks only the files the manifest lists. Other files under content are not examined.
        /// </summary>
        private static void ValidateInstalledSnapshot(string snapshotRoot, RuntimeReleaseManifest manifest)
        {
            foreach (var asset in manifest.Assets.Values)
            {
                var path = SafeDestination(Path.Combine(snapshotRoot, "content"), asset.PackagePath);
                VerifyFile(path, asset);
            }
        }

        /// <summary>
        /// Wraps an asset's hash and size in an integrity descriptor so one routine does every file
        /// check. The asset key goes into the error label.
        /// </summary>
        private static void VerifyFile(string path, RuntimeAssetEntry asset)
        {
            var integrity = new RuntimeIntegrityDescriptor { Url = path, Sha256 = asset.Sha256, SizeBytes = asset.SizeBytes };
            VerifyFile(path, integrity, $"Cached runtime asset {asset.AssetKey}");
        }

        /// <summary>
        /// The size is compared first, so a missing or wrong-length file fails without being read.
        /// Only a file of the right length is hashed in full.
        /// </summary>
        private static void VerifyFile(string path, RuntimeIntegrityDescriptor integrity, string label)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != integrity.SizeBytes) throw new InvalidOperationException($"{label} size differs from descriptor.");
            using var stream = File.OpenRead(path);
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), integrity.Sha256, StringComparison.Ordinal))
                throw new InvalidOperationException($"{label} SHA-256 differs from descriptor.");
        }

        /// <summary>
        /// The same size-then-hash check, for bytes already in memory.
        /// </summary>
        private static void VerifyBytes(byte[] bytes, RuntimeIntegrityDescriptor integrity, string label)
        {
            if (bytes.Length != integrity.SizeBytes) throw new InvalidOperationException($"{label} size differs from descriptor.");
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), integrity.Sha256, StringComparison.Ordinal))
                throw new InvalidOperationException($"{label} SHA-256 differs from descriptor.");
        }

        /// <summary>
        /// Writes the pointer to a GUID-named temp file in the cache root and replaces current.json
        /// with one overwriting move. current.json is never written in place. packageCached true
        /// writes schema 1. False writes schema 2 with install_mode "incremental_files", matching
        /// what RuntimeCurrentPointer.Parse accepts.
        /// </summary>
        private static void SwitchCurrent(string cacheRoot, RuntimeReleaseDescriptor descriptor, bool packageCached = true)
        {
            var currentPath = Path.Combine(cacheRoot, "current.json");
            var temporaryPath = Path.Combine(cacheRoot, $"current-{Guid.NewGuid():N}.tmp");
            // The anonymous type's property names become the JSON keys as written. For schema 1
            // install_mode is null, and Parse does not read it.
            var json = JsonSerializer.Serialize(new { schema_version = packageCached ? 1 : 2, install_mode = packageCached ? null : "incremental_files", channel = descriptor.Channel, release_id = descriptor.ReleaseId, sequence = descriptor.Sequence, manifest = new { sha256 = descriptor.Manifest.Sha256, size_bytes = descriptor.Manifest.SizeBytes }, package = new { sha256 = descriptor.Package.Sha256, size_bytes = descriptor.Package.SizeBytes } });
            // The file is UTF-8 without a BOM. If the move fails, the finally block removes the
            // temp file and the old current.json stays.
            try { File.WriteAllText(temporaryPath, json, new UTF8Encoding(false)); File.Move(temporaryPath, currentPath, true); }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }

        /// <summary>
        /// Parsed form of current.json, the record of which installed release is current and how it
        /// was installed.
        /// </summary>
        private sealed class RuntimeCurrentPointer
        {
            public required string Channel { get; init; }
            public required string ReleaseId { get; init; }
            public required int Sequence { get; init; }
            public required RuntimeIntegrityDescriptor Manifest { get; init; }
            public required RuntimeIntegrityDescriptor Package { get; init; }
            public required bool PackageCached { get; init; }

            public static RuntimeCurrentPointer Parse(string json)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(json);
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                var schemaVersion = RuntimeJson.RequiredPositiveInt32(root, "schema_version");
                // Only schemas 1 and 2 are accepted. Schema 1 means package.zip is kept beside the
                // content.
                if (schemaVersion is not (1 or 2)) throw new InvalidOperationException("Unsupported runtime current pointer schema version.");
                var packageCached = schemaVersion == 1;
                if (schemaVersion == 2)
                {
                    var installMode = RuntimeJson.RequiredString(root, "install_mode");
                    if (!string.Equals(installMode, "incremental_files", StringComparison.Ordinal)) throw new InvalidOperationException($"Unsupported runtime cache install mode: {installMode}");
                }
                return new RuntimeCurrentPointer
                {
                    Channel = RuntimeJson.RequiredString(root, "channel"),
                    ReleaseId = RuntimeJson.RequiredString(root, "release_id"),
                    Sequence = RuntimeJson.RequiredPositiveInt32(root, "sequence"),
                    Manifest = ParseIntegrity(root, "manifest"),
                    Package = ParseIntegrity(root, "package"),
                    PackageCached = packageCached
                };
            }

            /// <summary>
            /// Turns the pointer into a descriptor so LoadCurrent can reuse the same hash and
            /// contract checks used at install time.
            /// </summary>
            public RuntimeReleaseDescriptor ToDescriptor() => new()
            {
                Channel = Channel,
                ReleaseId = ReleaseId,
                Sequence = Sequence,
                Manifest = Manifest,
                Package = Package
            };

            private static RuntimeIntegrityDescriptor ParseIntegrity(JsonElement parent, string propertyName)
            {
                var element = RuntimeJson.RequiredObject(parent, propertyName);
                return new RuntimeIntegrityDescriptor
                {
                    Url = $"cached://{propertyName}",
                    Sha256 = RuntimeJson.RequiredSha256(element, "sha256"),
                    SizeBytes = RuntimeJson.RequiredPositiveInt64(element, "size_bytes")
                };
            }
        }
    }
}
