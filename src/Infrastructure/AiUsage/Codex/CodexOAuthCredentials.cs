/*
 * Reads Codex sign-in credentials from a JSON file, asks the Codex usage service for account usage
 * with them, and derives a local account id from the upstream one. The store and client take their
 * file path and URL from project settings when built without arguments. The resolver reads
 * credentials through the credential source and hashes their upstream id. Read and request
 * failures surface as CodexOAuthCredentialsException or CodexOAuthUsageException.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MisaDex.Infrastructure.AiUsage.Codex;

/// <summary>
/// The access token is kept out of ToString.
/// </summary>
internal sealed class CodexOAuthCredentials(string accessToken, string upstreamAccountId, DateTimeOffset? expiresAt)
{
    internal string AccessToken { get; } = accessToken;

    public string UpstreamAccountId { get; } = upstreamAccountId;

    public DateTimeOffset? ExpiresAt { get; } = expiresAt;
}

/// <summary>
/// Reads the signed-in Codex credentials from a JSON file (project setting
/// albenia/codex_credentials_file) holding access_token, account_id and an optional expires_at
/// (ISO 8601), either at the top level or inside "tokens".
/// </summary>
internal sealed class CodexOAuthCredentialStore(string path) : ICodexOAuthCredentialSource
{
    internal const string ProjectSetting = "albenia/codex_credentials_file";

    /// <summary>
    /// An unset setting yields an empty path, which makes File.ReadAllText throw ArgumentException;
    /// Read turns that into a credentials error.
    /// </summary>
    public CodexOAuthCredentialStore()
        : this(Godot.ProjectSettings.GlobalizePath(Godot.ProjectSettings.GetSetting(ProjectSetting, "").AsString()))
    {
    }

    public CodexOAuthCredentials Read()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // A "tokens" object wins over the top level. If "tokens" exists but is not an object,
            // Text finds nothing there and the read fails.
            var tokens = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("tokens", out var nested) ? nested : root;
            var accessToken = Text(tokens, "access_token");
            var accountId = Text(tokens, "account_id");
            if (string.IsNullOrWhiteSpace(accessToken) || string.IsNullOrWhiteSpace(accountId))
                throw new CodexOAuthCredentialsException("Codex credentials lack an access token or account id.");
            // The expiry is looked up in tokens first, then at the top level.
            var expires = Text(tokens, "expires_at") ?? Text(root, "expires_at");
            // AssumeUniversal reads a timestamp without an offset as UTC.
            return new CodexOAuthCredentials(accessToken, accountId, expires is null
                ? null
                : DateTimeOffset.Parse(expires, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or
            JsonException or FormatException or InvalidOperationException)
        {
            // The message carries only the exception's type name, not its original message.
            throw new CodexOAuthCredentialsException("Codex credentials could not be read: " + error.GetType().Name);
        }
    }

    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// Asks the Codex usage service (project setting albenia/codex_usage_url) for the usage of the
/// credentials' account, authenticated with their bearer token.
/// </summary>
internal sealed class CodexOAuthUsageClient(string usageUrl) : ICodexOAuthUsageReader
{
    internal const string ProjectSetting = "albenia/codex_usage_url";
    /// <summary>
    /// One client with a 20-second timeout is shared by all instances and calls.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public CodexOAuthUsageClient()
        : this(Godot.ProjectSettings.GetSetting(ProjectSetting, "").AsString())
    {
    }

    public async Task<string> ReadAsync(CodexOAuthCredentials credentials, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        // The URL is checked on each call, so an empty or relative setting fails here and not at
        // construction.
        if (!Uri.TryCreate(usageUrl, UriKind.Absolute, out var uri))
            throw new CodexOAuthUsageException("The Codex usage URL is not configured.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any status outside 200–299 throws with just the numeric code; the body is not read.
        if (!response.IsSuccessStatusCode)
            throw new CodexOAuthUsageException($"Codex usage request failed with HTTP {(int)response.StatusCode}.");
        // The body is returned as raw text for the caller to parse.
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Local account ids are derived from the upstream id, so the upstream id itself is never shown or
/// stored: "codex-" and the first 16 hex digits of its SHA-256.
/// </summary>
internal sealed class CodexAccountIdentityResolver(ICodexOAuthCredentialSource credentials) : ICodexAccountIdentityResolver
{
    public string ResolveAccountId() => DeriveLocalAccountId(credentials.Read().UpstreamAccountId);

    internal static string DeriveLocalAccountId(string upstreamAccountId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(upstreamAccountId);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(upstreamAccountId));
        // The same upstream id always gives the same local id: the first 8 of the 32 hash bytes
        // become 16 lowercase hex digits, so every result is 22 characters long.
        return "codex-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }
}

internal sealed class CodexOAuthCredentialsException(string message) : Exception(message);

internal sealed class CodexOAuthUsageException(string message) : Exception(message);

public sealed record CodexAppServerReadBundle;

internal sealed record CodexWebSessionProfile;
