/*
 * Internal source that reads Codex OAuth credentials.
 */
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Codex;

internal interface ICodexOAuthCredentialSource
{
    CodexOAuthCredentials Read();
}
