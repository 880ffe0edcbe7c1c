/*
 * Internal choices for the Claude quota source and the web profile, each with Auto as an option.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal enum ClaudeQuotaMode
{
    Auto,
    OAuth,
    Cli,
    Web,
    Connected,
}

internal enum ClaudeWebProfile
{
    Auto,
    Desktop,
    EdgeDefault,
    ChromeDefault,
    Manual,
}
