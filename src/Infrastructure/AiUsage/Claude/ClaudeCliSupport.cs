using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Claude;

/// <summary>
/// The screen text of one /usage read, with the /status text when that read succeeded.
/// </summary>
internal sealed record ClaudeCliUsageCapture(string UsageText, string? StatusText, DateTimeOffset CapturedAt);

/// <summary>
/// Base of every error the CLI usage client lets through unchanged.
/// </summary>
internal class ClaudeCliUsageException : Exception
{
    internal ClaudeCliUsageException(string message) : base(message) { }

    internal ClaudeCliUsageException(string message, Exception innerException) : base(message, innerException) { }
}

internal sealed class ClaudeCliCompatibilityException(string message) : ClaudeCliUsageException(message);

internal sealed class ClaudeCliAuthenticationException()
    : ClaudeCliUsageException("Claude Code CLI needs sign-in before usage can be read.");

internal sealed class ClaudeCliQuotaUnavailableException()
    : ClaudeCliUsageException("Claude Code CLI shows no subscription quota for this sign-in.");

internal sealed class ClaudeCliUnavailableException()
    : ClaudeCliUsageException("Claude Code CLI is not available.");

/// <summary>
/// A local Claude source failed; Code names why, e.g. "logs_missing".
/// </summary>
internal sealed class ClaudeSourceException(string code) : Exception("Claude local source failed: " + code)
{
    internal string Code { get; } = code;
}

/// <summary>
/// Where Claude Code keeps its configuration and logs: CLAUDE_CONFIG_DIR when set, else ~/.claude.
/// </summary>
internal sealed record ClaudeStatsCacheProfile(string ConfigDirectory)
{
    internal static ClaudeStatsCacheProfile CreateCurrent()
    {
        var configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        return new(string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
            : configured);
    }
}

internal static class ClaudeAccountUsageParser
{
    /// <summary>
    /// The named string property of an object, else null.
    /// </summary>
    internal static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}

internal sealed record ClaudeUsageMonitorRefresh;

internal sealed record ClaudeStatsCacheDocument;
