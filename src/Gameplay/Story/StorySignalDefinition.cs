namespace MisaDex.Gameplay.Story;

/// <summary>
/// One story signal as the catalogue defines it, or a prop card made from a model signal.
/// Sequence 0 marks a presentation outside gameplay (the welcome video).
/// </summary>
public sealed class StorySignalDefinition
{
    /// <param name="assetKey">The asset the signal shows: the image, video, text art or model.
    /// A prop card's asset is the prop's model key.</param>
    /// <param name="receiveDelaySeconds">Effective seconds before the signal arrives; null means the
    /// default delay, which differs from an explicit zero.</param>
    /// <param name="reasoningLinks">For a reasoning reward: the board links that unlock it.</param>
    /// <param name="sourceStoryId">Set only for prop cards: the model signal they were taken from.</param>
    public StorySignalDefinition(
        int sequence,
        string id,
        string code,
        string title,
        StorySignalKind kind,
        string assetKey = "",
        string caption = "",
        IEnumerable<string>? modelPropAssetKeys = null,
        double? receiveDelaySeconds = null,
        bool isReasoningReward = false,
        IEnumerable<StoryReasonConnection>? reasoningLinks = null,
        string? sourceStoryId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentOutOfRangeException.ThrowIfNegative(sequence);
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        if (receiveDelaySeconds is { } delay && (!double.IsFinite(delay) || delay < 0))
            throw new ArgumentOutOfRangeException(nameof(receiveDelaySeconds));
        Sequence = sequence;
        Id = id;
        Code = code ?? "";
        Title = title ?? "";
        Kind = kind;
        AssetKey = assetKey ?? "";
        Caption = caption ?? "";
        ModelPropAssetKeys = modelPropAssetKeys?.ToArray() ?? [];
        ReceiveDelaySeconds = receiveDelaySeconds;
        IsReasoningReward = isReasoningReward;
        ReasoningLinks = reasoningLinks?.ToArray() ?? [];
        SourceStoryId = sourceStoryId;
    }

    public int Sequence { get; }
    public string Id { get; }
    public string Code { get; }
    public string Title { get; }
    public StorySignalKind Kind { get; }
    public string AssetKey { get; }
    /// <summary>Text signals separate their opening from the body with a blank line.</summary>
    public string Caption { get; }
    public IReadOnlyList<string> ModelPropAssetKeys { get; }
    public double? ReceiveDelaySeconds { get; }
    public bool IsReasoningReward { get; }
    public IReadOnlyList<StoryReasonConnection> ReasoningLinks { get; }
    public string? SourceStoryId { get; }
    /// <summary>Only StoryPropCard.Create sets a source, so this marks its cards.</summary>
    public bool IsPropCard => SourceStoryId is not null;
}

/// <summary>
/// What a placement did besides moving the card. A displaced card either went back to the tray
/// (DisplacedTarget null) or swapped into the moved card's former slot.
/// </summary>
public sealed record StoryPlacementChange(int RemovedConnectionCount, string? DisplacedStoryId = null, StoryReasonSlot? DisplacedTarget = null);
