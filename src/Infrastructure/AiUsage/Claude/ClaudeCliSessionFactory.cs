/*
 * Finds the configured Claude Code executable and drives it as an interactive session on a
 * pseudo-terminal. The factory resolves the command again on every availability check and every
 * start, so a file that appears or vanishes is noticed at once. Each session runs a background
 * pump that decodes terminal output into a shared screen buffer under a lock. CaptureAsync types a
 * command and slices off only the text added after it, and DisposeAsync kills the process before
 * awaiting the pump.
 */
using System.Diagnostics;
using System.Text;
using Porta.Pty;

namespace MisaDex.Infrastructure.AiUsage.Claude;

/// <summary>
/// Starts the Claude Code command (project setting albenia/claude_command: a path, res:// or
/// user:// path, or a name looked up on PATH) as an interactive session on a pseudo-terminal.
/// </summary>
internal sealed class ClaudeCliSessionFactory(string command) : IClaudeCliSessionFactory
{
    internal const string ProjectSetting = "albenia/claude_command";

    internal ClaudeCliSessionFactory()
        : this(Godot.ProjectSettings.GlobalizePath(Godot.ProjectSettings.GetSetting(ProjectSetting, "claude").AsString()))
    {
    }

    public bool IsAvailable => ResolveExecutable() is not null;

    public IClaudeCliSession Start() =>
        new ClaudeCliProcessSession(ResolveExecutable() ?? throw new ClaudeCliUnavailableException());

    private string? ResolveExecutable()
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;
        // Any slash or backslash marks an explicit path, which must exist as a file; PATH is then
        // not searched.
        if (command.Contains('/') || command.Contains('\\'))
            return File.Exists(command) ? Path.GetFullPath(command) : null;
        // On Windows, "claude" tries claude.exe, claude.cmd, then claude in each PATH directory in
        // order, and the first existing file wins.
        var names = OperatingSystem.IsWindows() ? new[] { command + ".exe", command + ".cmd", command } : new[] { command };
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => names.Select(name => Path.Combine(directory, name)))
            .FirstOrDefault(File.Exists);
    }
}

/// <summary>
/// Runs the command on a pseudo-terminal, types one slash command at a time and returns what the
/// screen showed after it: everything written until the output has been quiet for a moment, or the
/// process ended.
/// </summary>
internal sealed class ClaudeCliProcessSession : IClaudeCliSession
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(300);
    private readonly IPtyConnection _terminal;
    private readonly StringBuilder _screen = new();
    private readonly Task _pump;
    private volatile bool _exited;

    internal ClaudeCliProcessSession(string executable)
    {
        // Spawned off the caller's thread, so no synchronization context is waited on.
        _terminal = Task.Run(() => PtyProvider.SpawnAsync(new PtyOptions
        {
            Name = "claude",
            Cols = 120,
            Rows = 50,
            Cwd = System.Environment.CurrentDirectory,
            App = executable,
            CommandLine = [],
            Environment = new Dictionary<string, string>(),
        }, CancellationToken.None)).GetAwaiter().GetResult();
        // The event may fire on another thread, which is why the flag is volatile.
        _terminal.ProcessExited += (_, _) => _exited = true;
        _pump = Task.Run(PumpAsync);
    }

    public bool HasExited => _exited;

    public async Task<string> CaptureAsync(string command, CancellationToken cancellationToken)
    {
        int start;
        // Marks where this command's output starts, so text from earlier commands is left out.
        lock (_screen)
            start = _screen.Length;
        await TypeAsync(command, cancellationToken).ConfigureAwait(false);
        var seen = start;
        var quiet = Stopwatch.StartNew();
        while (true)
        {
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            var ended = _pump.IsCompleted;
            int length;
            lock (_screen)
                length = _screen.Length;
            // Growth restarts the quiet timer. The loop returns once the pump has ended, or once
            // some new text exists and 300 ms pass without growth. With no new text, it keeps
            // polling until cancellation or process end.
            if (length != seen)
            {
                seen = length;
                quiet.Restart();
            }
            else if (ended || length > start && quiet.Elapsed >= QuietPeriod)
            {
                lock (_screen)
                    return _screen.ToString(start, length - start);
            }
        }
    }

    public async Task RequestExitAsync(CancellationToken cancellationToken)
    {
        await TypeAsync("/exit", cancellationToken).ConfigureAwait(false);
        // Only the process-exit event ends this wait, so the token is the only bound on it.
        while (!_exited)
            await Task.Delay(20, cancellationToken).ConfigureAwait(false);
    }

    public void Kill()
    {
        if (!_exited)
            _terminal.Kill();
    }

    public async ValueTask DisposeAsync()
    {
        // Killing first lets the pump's pending read finish before it is awaited.
        Kill();
        _terminal.Dispose();
        try
        {
            await _pump.ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A read that fails once the terminal closes only ends the output.
        }
    }

    private async Task TypeAsync(string command, CancellationToken cancellationToken)
    {
        // The carriage return acts as the Enter key.
        var keys = Encoding.UTF8.GetBytes(command + "\r");
        await _terminal.WriterStream.WriteAsync(keys, cancellationToken).ConfigureAwait(false);
        await _terminal.WriterStream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task PumpAsync()
    {
        var buffer = new byte[4096];
        // A stateful decoder keeps a multi-byte character split across two reads until its
        // remaining bytes arrive.
        var decoder = Encoding.UTF8.GetDecoder();
        var characters = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        int count;
        while ((count = await _terminal.ReaderStream.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            var decoded = decoder.GetChars(buffer, 0, count, characters, 0);
            lock (_screen)
                _screen.Append(characters, 0, decoded);
        }
    }
}
