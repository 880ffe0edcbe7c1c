/*
 * Scopes a beta log entry can belong to.
 */
namespace MisaDex.Gameplay.Telemetry;

public enum BetaLogScope
{
    Player,
    Debug,
    Test,
}
