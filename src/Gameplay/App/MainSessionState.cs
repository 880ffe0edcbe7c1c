using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.App;

/// <summary>
/// The signals this session holds as received, in receive order, and the favourites among them,
/// newest first. The seed signals (the welcome video) count as received.
/// </summary>
public sealed class MainSessionState
{
    private readonly List<StorySignalDefinition> _received = [];
    private readonly List<StorySignalDefinition> _favorites = [];

    public MainSessionState(IEnumerable<StorySignalDefinition> seedSignals)
    {
        ArgumentNullException.ThrowIfNull(seedSignals);
        foreach (StorySignalDefinition signal in seedSignals) AddReceivedSignal(signal);
    }

    public IReadOnlyList<StorySignalDefinition> ReceivedSignals => _received;

    /// <summary>False when a signal with this id is already held.</summary>
    public bool AddReceivedSignal(StorySignalDefinition signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        if (Find(_received, signal.Id) is not null) return false;
        _received.Add(signal);
        return true;
    }

    /// <summary>Replaces the favourites with these ids, newest first; ids not received are skipped.</summary>
    public void RestoreFavorites(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        _favorites.Clear();
        foreach (string id in ids)
            if (Find(_received, id) is { } signal && Find(_favorites, id) is null) _favorites.Add(signal);
    }

    public IEnumerable<StorySignalDefinition> GetFavoriteSignalsNewestFirst() => _favorites.ToArray();

    /// <summary>True when the signal became a favourite, false when it stopped being one.</summary>
    public bool ToggleFavorite(StorySignalDefinition signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        if (Find(_favorites, signal.Id) is { } existing) { _favorites.Remove(existing); return false; }
        _favorites.Insert(0, Find(_received, signal.Id) ?? throw new InvalidOperationException("Only received signals can be favourites."));
        return true;
    }

    public bool IsFavorite(StorySignalDefinition signal) => signal is not null && Find(_favorites, signal.Id) is not null;

    private static StorySignalDefinition? Find(List<StorySignalDefinition> signals, string id) =>
        signals.Find(signal => string.Equals(signal.Id, id, StringComparison.Ordinal));
}
