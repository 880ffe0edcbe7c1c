/*
 * Tests the beta telemetry runtime against a temp folder. Sessions are written as JSONL under
 * beta_logs/test, a later start keeps the same player ID, and ExportAsync packs the sessions into
 * a ZIP under beta_exports. Each export's result lands in LastExport, whose FailureCode is null on
 * success or one of the codes that the Settings screen turns into messages. Failure cases are
 * built by deleting folders or by putting files where folders are expected.
 */
using System.IO.Compression;
using System.Text.Json;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Story;

public sealed class BetaTelemetryRuntimeTests : IDisposable
{
    private readonly TempDir _dir = new();
    /// <summary>
    /// The folder where the Test scope writes its session logs.
    /// </summary>
    private string Logs => Path.Combine(_dir.Path, "beta_logs", "test");

    public void Dispose() => _dir.Dispose();

    private BetaTelemetryRuntime Start() => BetaTelemetryRuntime.Start(_dir.Path, BetaLogScope.Test);

    [Fact]
    public async Task SessionsAreLoggedAndExportedAsAnArchive()
    {
        var first = Start();
        first.SetContentVersion("release-7");
        first.SetPage("Main", null);
        first.SetForeground(true);
        // Story events reach the log through the runtime's Events, as StoryRuntimeManager sends them.
        var story = new StoryRuntimeManager { Telemetry = first.Events };
        story.Configure(StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", StoryPacingMode.PlayerTest),
            new MainSessionState([]), new StoryProgressJsonStore(Path.Combine(_dir.Path, "progress.json")));
        // Ending and stopping the first runtime closes its session before the second runtime
        // starts on the same folder.
        first.Events.Record("session_end");
        await first.StopAsync(rethrow: true);
        var second = Start();
        second.SetPage("Settings", "prop-shot:model.a");

        var changes = 0;
        second.SubmissionChanged += () => changes++;
        await second.ExportAsync();

        Assert.Equal(first.PlayerId, second.PlayerId);
        Assert.Equal("test", second.LogScope);
        // The second runtime keeps the first one's player ID, and SubmissionChanged fires twice
        // during one export.
        Assert.Equal(2, changes);
        Assert.False(second.Exporting);
        var export = second.LastExport!;
        Assert.Equal((null, 2, 0), (export.FailureCode, export.Sessions, export.TrimmedSessions));
        using ZipArchive archive = ZipFile.OpenRead(export.FilePath!);
        // Each archive entry is read as text and parsed line by line into JSON elements, one array
        // per session.
        var sessions = archive.Entries.Select(entry => new StreamReader(entry.Open()).ReadToEnd()
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => JsonDocument.Parse(line).RootElement).ToArray())
            .OrderBy(lines => lines.Length).ToArray();
        var ended = sessions.Single(lines => lines[0].GetProperty("session_id").GetString() == first.SessionId);
        Assert.Equal(["session_start", "content_version", "page_view", "app_focus", "story_wait", "session_end"], ended.Select(line => line.GetProperty("event").GetString()));
        // Sequence numbers count the events from 1 with no gaps, so six events give 1 to 6.
        Assert.Equal(Enumerable.Range(1, 6), ended.Select(line => line.GetProperty("sequence").GetInt32()));
        var wait = ended[4];
        // The story_wait event carries the page and the content version set earlier, the result
        // paused, and the log scope.
        Assert.Equal(("Main", "release-7", "paused", "test"), (wait.GetProperty("screen_id").GetString(), wait.GetProperty("content_version").GetString(), wait.GetProperty("result").GetString(), wait.GetProperty("scope").GetString()));
        var open = sessions.Single(lines => lines != ended);
        // The second session is still open, and its last line is the page view, whose object ID
        // keeps its text with the colon turned into a dot.
        Assert.Equal("prop-shot.model.a", open[^1].GetProperty("object_id").GetString());
    }

    [Fact]
    public async Task ExportReportsTheFailureCodesSettingsShows()
    {
        var runtime = Start();
        Directory.Delete(Logs, true);
        Assert.Equal("no_logs", await Export(runtime));

        // A crash leaves a half-written last line: the whole lines are packed, the session counted as trimmed.
        Directory.CreateDirectory(Logs);
        // a.jsonl holds one whole 25-character line plus its newline, followed by an unterminated
        // fragment.
        File.WriteAllText(Path.Combine(Logs, "a.jsonl"), "{\"event\":\"session_start\"}\n{\"event\":\"sto");
        await runtime.ExportAsync();
        Assert.Equal((null, 1, 1), (runtime.LastExport!.FailureCode, runtime.LastExport.Sessions, runtime.LastExport.TrimmedSessions));

        // A 10-byte limit is below the 26 bytes of that whole line.
        runtime.MaxArchiveLogBytes = 10;
        Assert.Equal("archive_too_large", await Export(runtime));
        runtime.MaxArchiveLogBytes = 1 << 20;
        Assert.Equal("cancelled", await Export(runtime, new CancellationToken(true)));
        // The earlier successful export created beta_exports; a file put in its place means the
        // ZIP cannot be saved.
        Directory.Delete(Path.Combine(_dir.Path, "beta_exports"), true);
        File.WriteAllText(Path.Combine(_dir.Path, "beta_exports"), "");
        Assert.Equal("write_failed", await Export(runtime));
        File.WriteAllText(Path.Combine(Logs, "b.jsonl"), "not json\n");
        // Both the blocking file and a non-JSON log exist, and invalid_log is reported, so the
        // logs are read and checked before anything is written. The failed export also leaves
        // FilePath null.
        Assert.Equal("invalid_log", await Export(runtime));
        Assert.Null(runtime.LastExport.FilePath);
    }

    private static async Task<string?> Export(BetaTelemetryRuntime runtime, CancellationToken token = default)
    {
        await runtime.ExportAsync(token);
        return runtime.LastExport!.FailureCode;
    }

    [Fact]
    public void AFailedWriteStopsRecordingAndIsReported()
    {
        var runtime = Start();
        var changed = false;
        runtime.SubmissionChanged += () => changed = true;
        Directory.Delete(Logs, true);
        // A plain file now stands where the log folder was, so the next event cannot be written.
        File.WriteAllText(Logs, "");

        runtime.Events.Record("favorite_attempt");

        Assert.True(changed);
        Assert.NotNull(runtime.RecordingFailure);
        // Recording has failed, but the logs already saved can still be exported.
        Assert.True(runtime.CanExport);
    }
}
