/*
 * Internal contracts for starting a Claude CLI session when one is available, and for capturing a
 * command's output, asking the session to exit, or killing it.
 */
namespace MisaDex.Infrastructure.AiUsage.Claude;

internal interface IClaudeCliSessionFactory
{
    bool IsAvailable { get; }
    IClaudeCliSession Start();
}

internal interface IClaudeCliSession : IAsyncDisposable
{
    bool HasExited { get; }
    Task<string> CaptureAsync(string command, CancellationToken cancellationToken);
    Task RequestExitAsync(CancellationToken cancellationToken);
    void Kill();
}
