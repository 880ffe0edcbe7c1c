/*
 * An internal, disposable Claude monitor session that refreshes on request.
 */
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal interface IClaudeMonitorSession : IDisposable
{
    Task<ClaudeUsageMonitorRefresh> RefreshAsync(CancellationToken cancellationToken);
}
