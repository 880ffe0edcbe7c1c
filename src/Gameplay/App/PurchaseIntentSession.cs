using System;
using System.IO;
using System.Linq;
using Godot;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;

namespace MisaDex.Gameplay.App;

/// <summary>
/// Asks whether the player would pay for an offer and records the answer. Nothing is sold or
/// unlocked: an answer is only saved with the story progress and logged. An offer that was
/// answered once keeps that answer; one left "pending" or "dismissed" can be asked again.
/// </summary>
public sealed class PurchaseIntentSession
{
    public const string EndingSignalId = "story.ch01.signal28";
    public const string Pending = "pending";
    public const string Dismissed = "dismissed";
    private readonly StoryRuntimeManager _story;
    private readonly BetaTelemetry _telemetry;
    private bool _endingObserved;

    public PurchaseIntentSession(StoryRuntimeManager story, BetaTelemetry telemetry)
    {
        _story = story ?? throw new ArgumentNullException(nameof(story));
        _telemetry = telemetry ?? BetaTelemetry.Disabled;
    }

    /// <summary>The offer being asked, or null when no panel is open.</summary>
    public string? ActiveOfferId { get; private set; }

    /// <summary>True once the chapter's last signal was shown, in this run or a saved one.</summary>
    public bool ShouldEndOnMain =>
        _endingObserved || _story.SavedReceivedStories.Any(signal => signal.Id == EndingSignalId);

    public void ObserveDetail(StorySignalDefinition signal, bool preview)
    {
        if (!preview && signal.Id == EndingSignalId) _endingObserved = true;
    }

    /// <summary>
    /// Opens an offer and returns its earlier final answer, which the panel shows instead of
    /// asking again; null when the player is to be asked.
    /// </summary>
    public string? Begin(string offerId, string screenId, string objectId)
    {
        ActiveOfferId = offerId;
        var previous = _story.GetPurchaseIntentResponse(offerId);
        var forced = previous is null or Pending or Dismissed ? null : previous;
        _telemetry.Record("purchase_intent_shown", screenId, objectId, forced ?? Pending, offerId);
        if (forced is null) Save(offerId, Pending);
        return forced;
    }

    /// <summary>Records the player's answer to the open offer; false when it was answered before.</summary>
    public bool Answer(string response)
    {
        if (ActiveOfferId is null) return false;
        var saved = Save(ActiveOfferId, response);
        _telemetry.Record("purchase_intent_answer", null, null, response, ActiveOfferId);
        return saved;
    }

    /// <summary>Closes the open offer; one left unanswered is recorded as dismissed.</summary>
    public void Dismiss()
    {
        if (ActiveOfferId is null) return;
        var offerId = ActiveOfferId;
        ActiveOfferId = null;
        if (_story.GetPurchaseIntentResponse(offerId) is null or Pending)
        {
            Save(offerId, Dismissed);
            _telemetry.Record("purchase_intent_answer", null, null, Dismissed, offerId);
        }
    }

    private bool Save(string offerId, string response)
    {
        try { return _story.SavePurchaseIntentResponse(offerId, response, replaceUnanswered: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning("Purchase intent answer could not be saved: " + exception.GetType().Name);
            return false;
        }
    }
}
