/*
 * Lists how a runtime refresh ended, from nothing done to an ignored server rollback.
 */
namespace MisaDex.AssetSystem.Runtime;

public enum RuntimeRefreshDisposition
{
    None,
    CurrentReused,
    HigherSequenceInstalled,
    HigherSequenceIncrementalInstalled,
    ServerRollbackIgnored,
}
