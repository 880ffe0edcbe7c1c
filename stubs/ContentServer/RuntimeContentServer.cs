// Stand-in for the runtime content server: serves the runtime API on this machine as the game's
// RuntimeContentUpdater calls it. Each channel is a folder of asset files; on every channel request
// the folder is read again and, when its files changed, published as a release with the next
// sequence. Every request must carry the X-AlbeNia-Runtime-Token header with the server's token.
// The last published sequence and files of a channel are recorded in its folder (.published), so a
// restarted server continues from there: the same release for unchanged files, else the next one.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MisaDex.Stubs.ContentServer;

public sealed class RuntimeContentServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly IReadOnlyDictionary<string, string> _channelFolders;
    private readonly int? _firstSequence;
    private readonly Dictionary<string, (string Fingerprint, RuntimeRelease Release)> _latest = [];
    private readonly Dictionary<string, RuntimeRelease> _releases = [];

    /// <summary>The origin the server listens on with the path it serves under, e.g. http://127.0.0.1:5123.</summary>
    public string BaseUrl { get; private set; } = "";

    private RuntimeContentServer(WebApplication app, IReadOnlyDictionary<string, string> channelFolders, int? firstSequence)
    {
        _app = app;
        _channelFolders = channelFolders;
        _firstSequence = firstSequence;
    }

    /// <summary>Starts listening on url, serving under its path; port 0 takes a free port. A first sequence, when given, replaces the recorded one.</summary>
    public static async Task<RuntimeContentServer> StartAsync(string token, IReadOnlyDictionary<string, string> channelFolders,
        string url = "http://127.0.0.1:0", int? firstSequence = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var address = new Uri(url);
        var pathBase = address.AbsolutePath.TrimEnd('/');
        app.Urls.Add(address.GetLeftPart(UriPartial.Authority));
        var server = new RuntimeContentServer(app, channelFolders, firstSequence);
        app.UsePathBase(pathBase);
        app.UseRouting();
        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["X-AlbeNia-Runtime-Token"] != token) context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else await next(context);
        });
        app.MapGet("/api/runtime/channels/{channel}", (string channel) =>
            server.Publish(channel) is { } release ? Results.Bytes(release.DescriptorBytes, "application/json") : Results.NotFound());
        app.MapGet("/api/runtime/releases/{id}/manifest", (string id) =>
            server.Find(id) is { } release ? Results.Bytes(release.ManifestBytes, "application/json") : Results.NotFound());
        app.MapGet("/api/runtime/releases/{id}/package", (string id) =>
            server.Find(id) is { } release ? Results.Bytes(release.PackageBytes, "application/zip") : Results.NotFound());
        app.MapGet("/api/runtime/releases/{id}/files/{file}", (string id, string file) =>
            server.Find(id)?.Files.GetValueOrDefault(file) is { } bytes ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
        await app.StartAsync();
        server.BaseUrl = app.Urls.First() + pathBase;
        return server;
    }

    /// <summary>The channel's newest release, published anew when its folder's files changed; null for an unknown channel.</summary>
    public RuntimeRelease? Publish(string channel)
    {
        if (!_channelFolders.TryGetValue(channel, out var folder)) return null;
        var files = RuntimeRelease.ReadFolder(folder);
        var fingerprint = RuntimeRelease.Sha(Encoding.UTF8.GetBytes(string.Join("\n",
            files.OrderBy(file => file.Key, StringComparer.Ordinal).Select(file => file.Key + " " + RuntimeRelease.Sha(file.Value)))));
        lock (_releases)
        {
            if (_latest.TryGetValue(channel, out var latest) && latest.Fingerprint == fingerprint) return latest.Release;
            var record = Path.Combine(folder, ".published");
            var sequence = latest.Release?.Sequence + 1 ?? _firstSequence ?? RecordedSequence(record, fingerprint);
            var release = RuntimeRelease.Build(channel, $"{channel}-{sequence}-{fingerprint[..8]}", sequence, files);
            File.WriteAllText(record, $"{sequence} {fingerprint}");
            _latest[channel] = (fingerprint, release);
            _releases[release.ReleaseId] = release;
            return release;
        }
    }

    /// <summary>The sequence recorded by an earlier run for the same files, the one above it for changed files, else 1.</summary>
    private static int RecordedSequence(string record, string fingerprint)
    {
        if (!File.Exists(record)) return 1;
        var parts = File.ReadAllText(record).Split(' ');
        var sequence = int.Parse(parts[0]);
        return parts[1] == fingerprint ? sequence : sequence + 1;
    }

    private RuntimeRelease? Find(string releaseId)
    {
        lock (_releases) return _releases.GetValueOrDefault(releaseId);
    }

    /// <summary>Completes when the process is told to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
