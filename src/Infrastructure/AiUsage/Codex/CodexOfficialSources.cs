/*
 * Contracts for the Codex sources. They cover finding the executable, starting an app-server
 * process and exchanging lines with it, and reading a bundle from that server. They also read a
 * normalized web payload for a dashboard address and profile, and resolve the account id.
 */
using System.Security.Cryptography;

namespace MisaDex.Infrastructure.AiUsage.Codex;

internal interface ICodexExecutableLocator
{
    string FindExecutable();
}

internal interface ICodexAppServerProcessFactory
{
    ICodexAppServerProcess Start(string executablePath);
}

internal interface ICodexAppServerProcess : IAsyncDisposable
{
    bool HasExited { get; }
    Task WriteLineAsync(string line, CancellationToken cancellationToken);
    Task<string> ReadLineAsync(CancellationToken cancellationToken);
    void Kill();
}

public interface ICodexAppServerReader
{
    Task<CodexAppServerReadBundle> ReadAsync(CancellationToken cancellationToken);
}

internal interface ICodexWebSupplementReader
{
    Task<string> ReadNormalizedPayloadAsync(
        Uri dashboardUri,
        CodexWebSessionProfile profile,
        CancellationToken cancellationToken);
}

internal interface ICodexAccountIdentityResolver
{
    string ResolveAccountId();
}
