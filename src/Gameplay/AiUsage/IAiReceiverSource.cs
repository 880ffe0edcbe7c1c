/*
 * An internal receiver source that reads once, optionally connecting first, and is disposable.
 */
namespace MisaDex.Gameplay.AiUsage;

internal interface IAiReceiverSource : IDisposable
{
    Task<AiReceiverRead> ReadAsync(
        bool connect,
        string expectedConnection,
        CancellationToken cancellationToken);
}
