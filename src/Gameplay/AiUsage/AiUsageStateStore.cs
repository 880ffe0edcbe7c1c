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

public sealed record AiUsageStateLoadResult(AiUsageStateLoadSource Source, AiUsagePersistedState? State);

/// <summary>
/// What the receiver keeps across starts: its settings and the last snapshot of each account.
/// </summary>
public sealed record AiUsagePersistedState(
    AiReceiverSettings Settings,
    IReadOnlyList<AiUsageSnapshot> Snapshots,
    DateTimeOffset SavedAt);

/// <summary>
/// Saves state as JSON and keeps the previous save as a backup, which Load falls back to when the
/// primary copy is missing or unreadable.
/// </summary>
public sealed class AiUsageStateFileStore(string path) : IAiUsageStateStore
{
    private string BackupPath => path + ".bak";

    public AiUsageStateLoadResult Load(DateTimeOffset restoredAt)
    {
        if (TryRead(path, restoredAt, out var state))
            return new AiUsageStateLoadResult(AiUsageStateLoadSource.Primary, state);
        if (TryRead(BackupPath, restoredAt, out state))
            return new AiUsageStateLoadResult(AiUsageStateLoadSource.Backup, state);
        return new AiUsageStateLoadResult(AiUsageStateLoadSource.Empty, null);
    }

    public void Save(AiUsagePersistedState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state));
        if (File.Exists(path))
            File.Copy(path, BackupPath, overwrite: true);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// A copy saved after restoredAt comes from a clock that ran ahead, and is not trusted.
    /// </summary>
    private static bool TryRead(string file, DateTimeOffset restoredAt, [NotNullWhen(true)] out AiUsagePersistedState? state)
    {
        state = null;
        try
        {
            if (File.Exists(file))
                state = JsonSerializer.Deserialize<AiUsagePersistedState>(File.ReadAllText(file));
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            state = null;
        }
        if (state is { Settings: not null, Snapshots: not null } && state.SavedAt <= restoredAt)
            return true;
        state = null;
        return false;
    }
}
