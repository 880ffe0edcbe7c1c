namespace MisaDex.Gameplay.Story;

/// <summary>
/// Reasoning rewards sit in the catalogue order like timed stories. A reward is unlocked when the
/// board holds every link its ReasoningLinks names. Once all timed stories before an unreceived
/// reward are received, that reward blocks further arrivals, and until it is unlocked the cards
/// its links name form the current stage.
/// </summary>
public sealed class ReasoningRewardManager
{
    private readonly IReadOnlyList<StorySignalDefinition> _stories;
    private readonly IReadOnlyList<StorySignalDefinition> _rewards;
    private readonly List<string> _unlocked = [];

    public ReasoningRewardManager(IReadOnlyList<StorySignalDefinition> stories)
    {
        ArgumentNullException.ThrowIfNull(stories);
        _stories = stories;
        _rewards = stories.Where(story => story.IsReasoningReward).ToArray();
    }

    /// <summary>In unlock order.</summary>
    public IEnumerable<string> UnlockedRewardIds => _unlocked;

    public bool IsUnlocked(string storyId) => _unlocked.Contains(storyId, StringComparer.Ordinal);

    public bool CanReceive(string storyId, IReadOnlySet<string> received) =>
        storyId is not null && IsUnlocked(storyId) && !received.Contains(storyId);

    /// <summary>The first unreceived reward whose preceding timed stories are all received.</summary>
    public StorySignalDefinition? GetBlockingReward(IReadOnlySet<string> received)
    {
        foreach (StorySignalDefinition story in _stories)
        {
            if (received.Contains(story.Id)) continue;
            if (story.IsReasoningReward) return story;
            return null;
        }
        return null;
    }

    public IReadOnlyList<StorySignalDefinition> GetUnreceivedRewards(IReadOnlySet<string> received) =>
        _rewards.Where(reward => IsUnlocked(reward.Id) && !received.Contains(reward.Id)).ToArray();

    /// <summary>The cards of the blocking reward while it is still locked; null when no stage is active.</summary>
    public IReadOnlySet<string>? GetCurrentStageStoryIds(IReadOnlySet<string> received)
    {
        if (GetBlockingReward(received) is not { } reward || IsUnlocked(reward.Id)) return null;
        return reward.ReasoningLinks.SelectMany(link => new[] { link.FirstStoryId, link.SecondStoryId }).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Unlocks every locked, unreceived reward whose links are all on the board; returns their ids.</summary>
    public IReadOnlyList<string> UnlockSatisfiedRewards(ReasoningManager reasoning, IReadOnlySet<string> received)
    {
        ArgumentNullException.ThrowIfNull(reasoning);
        var unlocked = _rewards
            .Where(reward => !IsUnlocked(reward.Id) && !received.Contains(reward.Id) && reward.ReasoningLinks.Count > 0)
            .Where(reward => reward.ReasoningLinks.All(link => reasoning.Connections.Contains(link)))
            .Select(reward => reward.Id).ToArray();
        _unlocked.AddRange(unlocked);
        return unlocked;
    }

    public void RollbackUnlocks(IReadOnlyList<string> storyIds)
    {
        foreach (string storyId in storyIds) _unlocked.Remove(storyId);
    }

    /// <summary>Saved ids that name catalogued rewards, plus any reward already received.</summary>
    public void Restore(IEnumerable<string> savedIds, IReadOnlySet<string> received)
    {
        _unlocked.Clear();
        var known = savedIds.Where(id => id is not null).ToHashSet(StringComparer.Ordinal);
        _unlocked.AddRange(savedIds.Where(id => id is not null && _rewards.Any(reward => reward.Id == id)).Distinct(StringComparer.Ordinal));
        _unlocked.AddRange(_rewards.Where(reward => received.Contains(reward.Id) && !known.Contains(reward.Id)).Select(reward => reward.Id));
    }
}
