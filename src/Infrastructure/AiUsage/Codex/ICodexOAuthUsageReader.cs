/*
 * Internal reader that fetches Codex usage text with given OAuth credentials.
 */
using System.Net.Http.Headers;

namespace MisaDex.Infrastructure.AiUsage.Codex;

internal interface ICodexOAuthUsageReader
{
    Task<string> ReadAsync(CodexOAuthCredentials credentials, CancellationToken cancellationToken);
}
