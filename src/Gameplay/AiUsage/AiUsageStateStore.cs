using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace MisaDex.Gameplay.AiUsage;

/// <summary>
/// Where Load found state: nothing, the primary copy or the backup.
/// </summary>
public enum AiUsageStateLoadSource
{
    Empty,
    Primary,
    Backup,
}

public interface IAiUsageStateStore
{
    AiUsageStateLoadResult Load(DateTimeOffset restoredAt);
    void Save(AiUsagePersistedState state);
}
