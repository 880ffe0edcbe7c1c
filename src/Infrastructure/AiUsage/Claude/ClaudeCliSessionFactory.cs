using System.Diagnostics;
using System.Text;

namespace MisaDex.Infrastructure.AiUsage.Claude;

/// <summary>
/// Starts the Claude Code command (project setting albenia/claude_command: a path, res:// or
/// user:// path, or a name looked up on PATH) as an interactive session on its standard input and
/// output.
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
        if (command.Contains('/') || command.Contains('\\'))
            return File.Exists(command) ? Path.GetFullPath(command) : null;
        var names = OperatingSystem.IsWindows() ? new[] { command + ".exe", command + ".cmd", command } : new[] { command };
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => names.Select(name => Path.Combine(directory, name)))
            .FirstOrDefault(File.Exists);
    }
}

/// <summary>
/// Types one slash command at a time and returns what the screen showed after it: everything
/// written until the output has been quiet for a moment, or the process ended.
/// </summary>
internal sealed class ClaudeCliProcessSession : IClaudeCliSession
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(300);
    private readonly Process _process;
    private readonly StringBuilder _screen = new();
    private readonly Task _pump;

    internal ClaudeCliProcessSession(string executable)
    {
        _process = Process.Start(new ProcessStartInfo(executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            StandardOutputEncoding = new UTF8Encoding(false),
        }) ?? throw new ClaudeCliUnavailableException();
        _pump = Task.Run(PumpAsync);
    }

    public bool HasExited => _process.HasExited;

    public async Task<string> CaptureAsync(string command, CancellationToken cancellationToken)
    {
        int start;
        lock (_screen)
            start = _screen.Length;
        await _process.StandardInput.WriteLineAsync(command.AsMemory(), cancellationToken).ConfigureAwait(false);
        await _process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        var seen = start;
        var quiet = Stopwatch.StartNew();
        while (true)
        {
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
            var exited = _pump.IsCompleted;
            int length;
            lock (_screen)
                length = _screen.Length;
            if (length != seen)
            {
                seen = length;
                quiet.Restart();
            }
            else if (exited || length > start && quiet.Elapsed >= QuietPeriod)
            {
                lock (_screen)
                    return _screen.ToString(start, length - start);
            }
        }
    }

    public async Task RequestExitAsync(CancellationToken cancellationToken)
    {
        await _process.StandardInput.WriteLineAsync("/exit".AsMemory(), cancellationToken).ConfigureAwait(false);
        await _process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Kill()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // Already exited.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
            Kill();
        try
        {
            await _pump.ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
        _process.Dispose();
    }

    private async Task PumpAsync()
    {
        var buffer = new char[4096];
        int count;
        while ((count = await _process.StandardOutput.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
        {
            lock (_screen)
                _screen.Append(buffer, 0, count);
        }
    }
}
