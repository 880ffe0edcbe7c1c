namespace MisaDex.Gameplay.Story;

/// <summary>
/// The reasoning board: which card sits in which slot, and the links between placed cards. Only
/// received non-text cards (the cardIds passed in) can be placed.
/// </summary>
public sealed class ReasoningManager
{
    private readonly Dictionary<string, StoryReasonSlot> _placements = new(StringComparer.Ordinal);
    private readonly HashSet<StoryReasonConnection> _connections = [];

    public IReadOnlyDictionary<string, StoryReasonSlot> Placements => _placements;
    public IReadOnlyCollection<StoryReasonConnection> Connections => _connections;

    /// <summary>A copy of the board, to put back when a save fails.</summary>
    public sealed record Checkpoint(KeyValuePair<string, StoryReasonSlot>[] Placements, StoryReasonConnection[] Connections);

    public Checkpoint Capture() => new([.. _placements], [.. _connections]);

    public void Rollback(Checkpoint checkpoint)
    {
        ArgumentNullException.ThrowIfNull(checkpoint);
        _placements.Clear();
        _connections.Clear();
        foreach (var (storyId, slot) in checkpoint.Placements) _placements[storyId] = slot;
        _connections.UnionWith(checkpoint.Connections);
    }

    public bool IsPlaced(string storyId) => storyId is not null && _placements.ContainsKey(storyId);

    /// <summary>
    /// Moves a card into a slot. A card already there swaps into the moved card's old slot, or
    /// goes back to the tray (losing its links) when the moved card came from the tray.
    /// </summary>
    public StoryPlacementChange Place(string storyId, StoryReasonSlot target, IReadOnlySet<string> cardIds)
    {
        RequireCard(storyId, cardIds);
        if (!target.IsValid) throw new ArgumentOutOfRangeException(nameof(target), "Not a board slot.");
        bool wasPlaced = _placements.TryGetValue(storyId, out StoryReasonSlot previous);
        if (wasPlaced && previous == target) return new(0);
        string? occupant = _placements.FirstOrDefault(item => item.Value == target).Key;
        _placements[storyId] = target;
        if (occupant is null) return new(0);
        if (wasPlaced)
        {
            _placements[occupant] = previous;
            return new(0, occupant, previous);
        }
        _placements.Remove(occupant);
        return new(RemoveConnections(occupant), occupant);
    }

    /// <summary>Takes a card off the board; returns how many of its links went with it.</summary>
    public int ReturnToTray(string storyId, IReadOnlySet<string> cardIds)
    {
        RequireCard(storyId, cardIds);
        return _placements.Remove(storyId) ? RemoveConnections(storyId) : 0;
    }

    /// <summary>Links two placed cards, or unlinks them if linked; true when a link was made.</summary>
    public bool ToggleConnection(string firstStoryId, string secondStoryId, IReadOnlySet<string> cardIds)
    {
        RequireCard(firstStoryId, cardIds);
        RequireCard(secondStoryId, cardIds);
        if (!IsPlaced(firstStoryId) || !IsPlaced(secondStoryId))
            throw new InvalidOperationException("Only cards on the board can be linked.");
        var connection = new StoryReasonConnection(firstStoryId, secondStoryId);
        if (_connections.Remove(connection)) return false;
        _connections.Add(connection);
        return true;
    }

    public void Clear()
    {
        _placements.Clear();
        _connections.Clear();
    }

    /// <summary>
    /// Rebuilds the board from saved entries, dropping unknown cards, invalid or taken slots and
    /// links whose cards are not both placed.
    /// </summary>
    public void Restore(IEnumerable<KeyValuePair<string, StoryReasonSlot>> placements, IEnumerable<StoryReasonConnection> connections, IReadOnlySet<string> cardIds)
    {
        Clear();
        foreach (var (storyId, slot) in placements)
            if (storyId is not null && cardIds.Contains(storyId) && slot.IsValid && !_placements.ContainsKey(storyId) && !_placements.ContainsValue(slot))
                _placements[storyId] = slot;
        foreach (StoryReasonConnection connection in connections)
            if (IsPlaced(connection.FirstStoryId) && IsPlaced(connection.SecondStoryId)) _connections.Add(connection);
    }

    private int RemoveConnections(string storyId) => _connections.RemoveWhere(connection => connection.Contains(storyId));

    private static void RequireCard(string storyId, IReadOnlySet<string> cardIds)
    {
        if (string.IsNullOrWhiteSpace(storyId) || !cardIds.Contains(storyId))
            throw new InvalidOperationException($"Story is not a received board card: {storyId}");
    }
}
