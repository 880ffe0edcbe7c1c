/*
 * Loads the story catalogue JSON into chapter and signal definitions, then tracks progress through
 * one chapter's signals. Load reads the file through Godot and hands the text to Parse. Parse
 * deserializes snake_case JSON, checks required fields and kinds, keeps only the delay for the
 * given pacing and rejects ids repeated across chapters. StorySequenceState orders a chapter's
 * signals by Sequence and walks them one at a time: TryBeginNext marks the next one incoming, and
 * CompleteIncoming or CancelIncoming must follow before another can begin.
 */
using System.Text.Json;
using Godot;

namespace MisaDex.Gameplay.Story;

public sealed record StoryChapterDefinition(string Id, IReadOnlyList<StorySignalDefinition> Signals);

/// <summary>The chapters in catalogue order.</summary>
public sealed record StoryCatalog(IReadOnlyList<StoryChapterDefinition> Chapters);

/// <summary>
/// Reads the story catalogue JSON. Delays are given per pacing id, so a pacing without its own
/// entry reads as "no delay set" (the runtime default), not as zero.
/// </summary>
public static class StoryCatalogReader
{
    /// <summary>
    /// Snake-case naming maps JSON keys such as receive_delay_seconds and reasoning_links onto the
    /// private SignalData properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>Reads through Godot's file access, so res:// also works inside an exported pack.</summary>
    public static StoryCatalog Load(string resPath, StoryPacingMode pacing)
    {
        string json = Godot.FileAccess.GetFileAsString(resPath);
        // The read reports failure only through GetOpenError, so the check comes before parsing.
        if (Godot.FileAccess.GetOpenError() != Error.Ok)
            throw new FileNotFoundException("Story catalogue could not be opened.", resPath);
        return Parse(json, pacing);
    }

    public static StoryCatalog Parse(string json, StoryPacingMode pacing)
    {
        // Each signal's delay table is keyed by this id. A signal whose table has no entry for it
        // gets a null delay, not zero.
        string pacingId = StoryPacing.GetId(pacing);
        CatalogData data = JsonSerializer.Deserialize<CatalogData>(json, Options) ?? throw new InvalidDataException("Story catalogue is empty.");
        if (data.Chapters is not { Count: > 0 }) throw new InvalidDataException("Story catalogue has no chapters.");
        var chapters = data.Chapters.Select(chapter => new StoryChapterDefinition(
            Required(chapter?.Id, "chapter id"),
            (chapter!.Signals ?? throw new InvalidDataException($"Chapter {chapter.Id} has no signals.")).Select(signal => new StorySignalDefinition(
                signal.Sequence,
                Required(signal.Id, "signal id"),
                Required(signal.Code, "signal code"),
                Required(signal.Title, "signal title"),
                ParseKind(signal.Kind),
                signal.AssetKey ?? "",
                signal.Caption ?? "",
                signal.ModelPropAssetKeys,
                signal.ReceiveDelaySeconds?.TryGetValue(pacingId, out double delay) == true ? delay : null,
                signal.IsReasoningReward,
                signal.ReasoningLinks?.Select(link => link is [var first, var second] ? new StoryReasonConnection(first, second) : throw new InvalidDataException($"Reasoning link of {signal.Id} needs two ids.")))).ToArray())).ToArray();
        // Ids are checked across all chapters after every signal is built, so a repeat in two
        // different chapters is also rejected.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (StorySignalDefinition signal in chapters.SelectMany(chapter => chapter.Signals))
            if (!ids.Add(signal.Id)) throw new InvalidDataException($"Duplicate story id: {signal.Id}");
        return new StoryCatalog(chapters);
    }

    /// <summary>
    /// Returns the value unchanged when it has any non-whitespace text; null, empty or blank
    /// throws.
    /// </summary>
    private static string Required(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidDataException($"Story catalogue is missing a {name}.") : value;

    private static StorySignalKind ParseKind(string? kind) => kind switch
    {
        "image" => StorySignalKind.Image,
        "video" => StorySignalKind.Video,
        "model" => StorySignalKind.Model,
        "text" => StorySignalKind.Text,
        _ => throw new InvalidDataException($"Unknown story signal kind: {kind}"),
    };

    private sealed record CatalogData(List<ChapterData?>? Chapters);
    private sealed record ChapterData(string? Id, List<SignalData>? Signals);
    private sealed record SignalData(int Sequence, string? Id, string? Code, string? Title, string? Kind, string? AssetKey, string? Caption,
        List<string>? ModelPropAssetKeys, Dictionary<string, double>? ReceiveDelaySeconds, bool IsReasoningReward, List<string[]>? ReasoningLinks);
}

/// <summary>
/// Progress through one chapter's signals in order: at most one is incoming, and completing it
/// counts it as received.
/// </summary>
public sealed class StorySequenceState
{
    private readonly IReadOnlyList<StorySignalDefinition> _signals;

    public StorySequenceState(IReadOnlyList<StorySignalDefinition> signals)
    {
        ArgumentNullException.ThrowIfNull(signals);
        _signals = signals.OrderBy(signal => signal.Sequence).ToArray();
    }

    public StorySignalDefinition? Incoming { get; private set; }
    public int ReceivedCount { get; private set; }
    public int TotalCount => _signals.Count;
    public bool IsComplete => ReceivedCount >= TotalCount;
    /// <summary>
    /// ReceivedCount is the index of the next signal. With 3 signals and 2 received, Next is the
    /// third; with 3 received it throws.
    /// </summary>
    public StorySignalDefinition Next => IsComplete ? throw new InvalidOperationException("The chapter has no further signal.") : _signals[ReceivedCount];

    public bool TryBeginNext(out StorySignalDefinition signal)
    {
        signal = null!;
        // Returns false while a signal is incoming or once all are received; signal is then left
        // null.
        if (Incoming is not null || IsComplete) return false;
        signal = Incoming = Next;
        return true;
    }

    public StorySignalDefinition? CompleteIncoming()
    {
        StorySignalDefinition? received = Incoming;
        if (received is null) return null;
        Incoming = null;
        // Only a completed signal advances the count, so a cancelled one is offered again by the
        // next TryBeginNext.
        ReceivedCount++;
        return received;
    }

    public void CancelIncoming() => Incoming = null;
}
