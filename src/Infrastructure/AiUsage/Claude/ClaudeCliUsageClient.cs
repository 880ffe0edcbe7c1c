/*
 * Runs the Claude Code CLI's /usage and /status commands in one started session and returns their
 * raw terminal text with a capture time. ReadAsync checks availability, starts a session, captures
 * /usage (retrying once if the parser finds it irrelevant), validates it, then tries /status as
 * optional extra data. All captures share one linked token that fires after the timeout, and every
 * capture passes through a size guard. Once a session has started, the finally block always cleans
 * it up and disposes it, asking it to exit when the probe completed and killing it otherwise.
 */
namespace MisaDex.Infrastructure.AiUsage.Claude;

internal sealed class ClaudeCliUsageClient : IClaudeCliUsageReader
{
    /// <summary>
    /// Upper bound on captured output, 256 Ki characters; anything longer is rejected as a
    /// compatibility failure.
    /// </summary>
    internal const int MaximumOutputCharacters = 262_144;
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan DefaultCleanupTimeout = TimeSpan.FromSeconds(1);
    private readonly IClaudeCliSessionFactory _sessionFactory;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _cleanupTimeout;
    private readonly Func<DateTimeOffset> _clock;

    internal ClaudeCliUsageClient(
        IClaudeCliSessionFactory sessionFactory,
        TimeSpan? timeout = null,
        TimeSpan? cleanupTimeout = null,
        Func<DateTimeOffset>? clock = null)
    {
        _sessionFactory = sessionFactory ?? throw new ArgumentNullException(nameof(sessionFactory));
        _timeout = timeout ?? DefaultTimeout;
        _cleanupTimeout = cleanupTimeout ?? DefaultCleanupTimeout;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // Validation runs after defaults are applied, so only zero or negative values passed
        // explicitly can fail here.
        if (_timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(timeout));
        if (_cleanupTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(cleanupTimeout));
    }

    public bool IsAvailable => _sessionFactory.IsAvailable;

    public async Task<ClaudeCliUsageCapture> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsAvailable)
            throw new ClaudeCliUnavailableException();

        IClaudeCliSession session;
        try
        {
            session = _sessionFactory.Start();
        }
        catch (Exception exception)
        {
            throw new ClaudeCliUsageException(
                "Claude Code CLI session could not be started.",
                exception);
        }

        // Set only after a full successful capture; CleanupAsync uses it to choose an exit request
        // over an immediate kill.
        var completed = false;
        using var timedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // One deadline covers all captures together, not each command; with the 20-second default,
        // a slow /usage leaves less time for /status.
        timedCancellation.CancelAfter(_timeout);

        try
        {
            try
            {
                var usage = await CaptureBoundedAsync(
                    session,
                    "/usage",
                    timedCancellation.Token).ConfigureAwait(false);
                // A single retry, because the first capture may not yet hold usage data; the
                // second result is validated whether or not it looks relevant.
                if (!ClaudeCliUsageParser.LooksRelevant(usage))
                {
                    usage = await CaptureBoundedAsync(
                        session,
                        "/usage",
                        timedCancellation.Token).ConfigureAwait(false);
                }
                ClaudeCliUsageParser.ValidateUsageOutput(usage);

                // Status is optional: any failure here other than caller cancellation, including
                // hitting the timeout, leaves it null and the probe still succeeds.
                string? status = null;
                try
                {
                    status = await CaptureBoundedAsync(
                        session,
                        "/status",
                        timedCancellation.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    status = null;
                }

                completed = true;
                return new ClaudeCliUsageCapture(
                    usage,
                    status,
                    _clock());
            }
            catch (OperationCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    "Claude Code CLI usage probe exceeded the configured timeout.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (ClaudeCliUsageException)
            {
                throw;
            }
            catch (Exception exception)
            {
                throw new ClaudeCliUsageException(
                    "Claude Code CLI usage probe failed.",
                    exception);
            }
        }
        finally
        {
            await CleanupAsync(session, completed).ConfigureAwait(false);
        }
    }

    private static async Task<string> CaptureBoundedAsync(
        IClaudeCliSession session,
        string command,
        CancellationToken cancellationToken)
    {
        var output = await session.CaptureAsync(command, cancellationToken)
            .ConfigureAwait(false);
        // A null result is treated the same as output longer than MaximumOutputCharacters.
        if (output is null || output.Length > MaximumOutputCharacters)
        {
            throw new ClaudeCliCompatibilityException(
                "Claude Code CLI returned empty or oversized terminal output.");
        }

        return output;
    }

    private async Task CleanupAsync(IClaudeCliSession session, bool completed)
    {
        try
        {
            // Incomplete probes are killed at once; completed ones get the cleanup timeout (1
            // second by default) to exit on request, with Kill as the fallback if that fails.
            if (!completed && !session.HasExited)
                session.Kill();
            else if (!session.HasExited)
            {
                using var cleanup = new CancellationTokenSource(_cleanupTimeout);
                try
                {
                    await session.RequestExitAsync(cleanup.Token).ConfigureAwait(false);
                }
                catch
                {
                    session.Kill();
                }
            }

            // Catches a session that accepted the exit request but is still running.
            if (!session.HasExited)
                session.Kill();
        }
        finally
        {
            // Disposal runs even if HasExited or Kill throws.
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }
}
