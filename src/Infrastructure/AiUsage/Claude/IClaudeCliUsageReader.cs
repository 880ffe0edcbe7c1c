/*
 * An internal reader of Claude CLI usage that reports whether it can run.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Claude;

internal interface IClaudeCliUsageReader
{
    bool IsAvailable { get; }
    Task<ClaudeCliUsageCapture> ReadAsync(CancellationToken cancellationToken);
}
