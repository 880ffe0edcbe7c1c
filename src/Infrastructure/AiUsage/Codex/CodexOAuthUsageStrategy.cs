/*
 * Reads Codex OAuth usage by combining a credential source, a reader that fetches the raw payload,
 * and a clock. The availability check and the fetch both reread the credentials and require the
 * local account id derived from them to equal the request's AccountId. This catches a switch of
 * active account between scheduling and fetching. Credentials that expire within five minutes are
 * treated as needing sign-in. The fetch passes the payload to CodexOAuthUsageParser along with the
 * upstream account id, so the account is checked again against the reply.
 */
using MisaDex.Gameplay.AiUsage;

namespace MisaDex.Infrastructure.AiUsage.Codex;

public sealed class CodexOAuthUsageStrategy : IAiUsageHistoryFetchStrategy
{
    private static readonly TimeSpan ExpirySafetyWindow = TimeSpan.FromMinutes(5);
    private readonly ICodexOAuthCredentialSource _credentialSource;
    private readonly ICodexOAuthUsageReader _reader;
    private readonly Func<DateTimeOffset> _clock;

    public CodexOAuthUsageStrategy()
        : this(new CodexOAuthCredentialStore(), new CodexOAuthUsageClient(), static () => DateTimeOffset.UtcNow)
    {
    }

    internal CodexOAuthUsageStrategy(
        ICodexOAuthCredentialSource credentialSource,
        ICodexOAuthUsageReader reader,
        Func<DateTimeOffset> clock)
    {
        _credentialSource = credentialSource ?? throw new ArgumentNullException(nameof(credentialSource));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public string StrategyId => CodexOAuthUsageParser.StrategyId;

    public AiUsageSourceKind SourceKind => AiUsageSourceKind.OAuthApi;

    /// <summary>
    /// Credential failures of type CodexOAuthCredentialsException become an Unavailable result,
    /// while any other exception from the credential source propagates. Cancellation is checked
    /// only once, before the credentials are read.
    /// </summary>
    public Task<AiUsageStrategyAvailability> CheckAvailabilityAsync(
        AiUsageFetchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var credentials = ReadMatchingCredentials(request);
            return Task.FromResult(IsExpiring(credentials)
                ? AiUsageStrategyAvailability.Unavailable(
                    "Codex OAuth credentials need sign-in before usage can be read.")
                : AiUsageStrategyAvailability.Available());
        }
        catch (CodexOAuthCredentialsException)
        {
            return Task.FromResult(AiUsageStrategyAvailability.Unavailable(
                "Codex OAuth credentials are unavailable. Sign in with Codex first."));
        }
    }

    public async Task<AiUsageSnapshot> FetchAsync(AiUsageFetchRequest request, CancellationToken cancellationToken)
    {
        return (await FetchWithHistoryAsync(request, cancellationToken).ConfigureAwait(false)).Snapshot;
    }

    public async Task<AiUsageFetchResult> FetchWithHistoryAsync(
        AiUsageFetchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The ordinal check rejects any other provider id, including "Codex" in a different case.
        if (request.ProviderId != "codex")
        {
            throw new ArgumentException("Codex OAuth only accepts the codex provider.", nameof(request));
        }
        // Unlike CheckAvailabilityAsync, this method lets a credential or account-mismatch
        // exception propagate to the caller.
        var credentials = ReadMatchingCredentials(request);
        if (IsExpiring(credentials))
        {
            throw new CodexOAuthUsageException("Codex OAuth credentials need sign-in before usage can be read.");
        }
        var payload = await _reader.ReadAsync(credentials, cancellationToken).ConfigureAwait(false);
        // The clock is read only after the reader returns, so fetchedAt reflects when the payload
        // arrived.
        return CodexOAuthUsageParser.Parse(
            payload, request.AccountId, credentials.UpstreamAccountId, _clock());
    }

    private CodexOAuthCredentials ReadMatchingCredentials(AiUsageFetchRequest request)
    {
        var credentials = _credentialSource.Read();
        var stableId = CodexAccountIdentityResolver.DeriveLocalAccountId(credentials.UpstreamAccountId);
        if (!string.Equals(stableId, request.AccountId, StringComparison.Ordinal))
        {
            throw new CodexOAuthCredentialsException(
                "The active Codex account changed before the usage refresh completed.");
        }
        return credentials;
    }

    private bool IsExpiring(CodexOAuthCredentials credentials)
    {
        // A null ExpiresAt counts as not expiring. With the clock at 12:00, an expiry of 12:04
        // counts as expiring and 12:06 does not.
        return credentials.ExpiresAt is { } expiresAt && expiresAt <= _clock().Add(ExpirySafetyWindow);
    }
}
