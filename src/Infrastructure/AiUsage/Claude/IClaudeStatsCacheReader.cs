/*
 * An internal reader of the Claude stats cache that reports whether it can run.
 */
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal interface IClaudeStatsCacheReader
{
    bool IsAvailable { get; }
    Task<ClaudeStatsCacheDocument> ReadAsync(CancellationToken cancellationToken);
}
