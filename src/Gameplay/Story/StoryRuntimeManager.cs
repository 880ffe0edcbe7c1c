/*
 * Drives story delivery for a Godot scene: a countdown of effective play seconds releases
 * catalogue signals one at a time in chapter-and-sequence order, while reasoning-board connections
 * can unlock reward signals that block the countdown until they are received. Configure must run
 * once before any member that calls EnsureConfigured; it flattens the catalogue, loads the saved
 * snapshot, rebuilds received stories, prop cards, favourites, decryptions and board state, and
 * repairs the pending story and countdown. After that, _Process feeds frame time into
 * AdvanceEffectiveTime only while gameplay is active, and player actions such as accepting,
 * placing, connecting, capturing and favouriting go through this class. Most mutating methods
 * follow one shape: change in-memory state, call SaveNow to copy it into the shared snapshot and
 * write it, and if the write throws, undo both the in-memory and snapshot changes before
 * rethrowing. Telemetry records attempts, results and restored state throughout.
 */
using System.ComponentModel;
using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Infrastructure.Persistence;

namespace MisaDex.Gameplay.Story;

public partial class StoryRuntimeManager : Node, IReasoningSession
{
    /// <summary>
    /// Text signal that InitializeFirstContact may insert at the front of the received ids for
    /// saves whose opening has already started.
    /// </summary>
    public const string FirstContactStoryId = "story.ch01.signal01";
    /// <summary>
    /// Countdown used when a story sets no ReceiveDelaySeconds: 10 * 60 = 600 effective seconds.
    /// </summary>
    public const double DefaultReceiveDelaySeconds = 10 * 60;
    /// <summary>
    /// While the countdown runs, AdvanceEffectiveTime saves once this many effective seconds have
    /// accumulated since the last successful SaveNow.
    /// </summary>
    public const double CheckpointIntervalSeconds = 30;
    /// <summary>
    /// Received ids in save order, paired with the set below for fast lookups; every add and
    /// rollback updates both, and every id here must also be a key in _signalsById because SaveNow
    /// indexes it.
    /// </summary>
    private readonly List<string> _receivedStoryIds = [];
    private readonly HashSet<string> _receivedStoryIdSet = new(StringComparer.Ordinal);
    /// <summary>
    /// Parent model signals whose decryption is saved; RestoreProgress keeps only ids that are
    /// received, catalogued model signals and not prop cards.
    /// </summary>
    private readonly HashSet<string> _decryptedModelStoryIds = new(StringComparer.Ordinal);
    private ReasoningRewardManager _rewards = null!;
    private MainSessionState _sessionState = null!;
    private StoryProgressJsonStore _store = null!;
    /// <summary>
    /// Catalogue signals by id, plus prop cards added at runtime by CaptureProp and
    /// RestoreProgress.
    /// </summary>
    private Dictionary<string, StorySignalDefinition> _signalsById = null!;
    /// <summary>
    /// Catalogue flattened by chapter, then by Sequence within each chapter; this order decides
    /// which story GetNextStory returns.
    /// </summary>
    private IReadOnlyList<StorySignalDefinition> _configuredStories = Array.Empty<StorySignalDefinition>();
    /// <summary>
    /// Persisted record shared by every save path; SaveNow overwrites many of its fields from
    /// in-memory state before writing.
    /// </summary>
    private StoryProgressSnapshot _snapshot = null!;
    /// <summary>
    /// Story waiting for the player to accept: either the next catalogue story whose countdown
    /// reached zero or an unlocked reasoning reward.
    /// </summary>
    private StorySignalDefinition? _pendingStory;
    private StoryPacingMode _pacing;
    private bool _configured;
    private bool _gameplayActive;
    /// <summary>
    /// Effective seconds counted since the last successful save; reset only by SaveNow.
    /// </summary>
    private double _checkpointElapsed;
    /// <summary>
    /// Last state:id signature sent as story_wait, so RecordWaitState logs only changes.
    /// </summary>
    private string? _loggedWaitState;

    public event Action<StorySignalDefinition>? StoryAvailable;
    public event Action<StorySignalDefinition>? StoryReceived;
    public event Action? PropCardCollected;
    public BetaTelemetry Telemetry { get; set; } = BetaTelemetry.Disabled;
    public ReasoningManager Reasoning { get; } = new();
    IReadOnlyDictionary<string, StoryReasonSlot> IReasoningSession.Placements => Reasoning.Placements;
    IReadOnlyCollection<StoryReasonConnection> IReasoningSession.Connections => Reasoning.Connections;
    public StorySignalDefinition? PendingStory => _pendingStory;
    public bool HasPendingStory => _pendingStory is not null;
    /// <summary>
    /// True when nothing is pending and the rewards manager reports a blocking reward, the same
    /// condition that stops AdvanceEffectiveTime.
    /// </summary>
    public bool IsReasoningRequired => _configured && !HasPendingStory && _rewards.GetBlockingReward(_receivedStoryIdSet) is not null;
    /// <summary>
    /// Null-safe so it reads false before Configure loads the snapshot; a null OpeningStarted also
    /// counts as not started.
    /// </summary>
    public bool HasStartedOpening => _snapshot?.OpeningStarted == true;
    public bool HasModelDecrypted(string storyId) => storyId is not null && _decryptedModelStoryIds.Contains(storyId);

    /// <summary>
    /// Records a decryption for a received parent model signal and returns false without saving
    /// when it was already recorded. SaveNow replaces the snapshot list, so the old list reference
    /// is kept to put back if the write throws.
    /// </summary>
    public bool MarkModelDecrypted(string storyId)
    {
        EnsureConfigured();
        if (string.IsNullOrWhiteSpace(storyId) || !_signalsById.TryGetValue(storyId, out StorySignalDefinition story) || story.Kind != StorySignalKind.Model || story.IsPropCard)
            throw new ArgumentException("Only a configured parent model signal can be decrypted.", nameof(storyId));
        if (!_receivedStoryIdSet.Contains(storyId))
            throw new InvalidOperationException("Receive the model signal before saving its decryption.");
        if (!_decryptedModelStoryIds.Add(storyId))
            return false;
        List<string> previous = _snapshot.DecryptedModelStoryIds;
        try { SaveNow(); }
        catch { _decryptedModelStoryIds.Remove(storyId); _snapshot.DecryptedModelStoryIds = previous; throw; }
        return true;
    }

    /// <summary>
    /// Falls back to Overview when the saved number is not a defined member of the enum.
    /// </summary>
    public ReasonTutorialStep TutorialStep => Enum.IsDefined(_snapshot.ReasonTutorialStep) ? _snapshot.ReasonTutorialStep : ReasonTutorialStep.Overview;
    public bool ReasonRewardHintSeen => _snapshot.ReasonRewardHintSeen;
    /// <summary>
    /// Saves both values together and restores both in the snapshot if the write throws; an
    /// undefined step is rejected before anything changes.
    /// </summary>
    public void SaveReasonTutorialProgress(ReasonTutorialStep step, bool rewardHintSeen)
    {
        EnsureConfigured();
        if (!Enum.IsDefined(step)) throw new ArgumentOutOfRangeException(nameof(step));
        ReasonTutorialStep previousStep = _snapshot.ReasonTutorialStep;
        bool previousHint = _snapshot.ReasonRewardHintSeen;
        _snapshot.ReasonTutorialStep = step;
        _snapshot.ReasonRewardHintSeen = rewardHintSeen;
        try { SaveNow(); }
        catch { _snapshot.ReasonTutorialStep = previousStep; _snapshot.ReasonRewardHintSeen = previousHint; throw; }
    }

    /// <summary>
    /// Null when no response is stored for the offer.
    /// </summary>
    internal string? GetPurchaseIntentResponse(string offerId) =>
        _snapshot.PurchaseIntentResponses.GetValueOrDefault(offerId);

    /// <summary>
    /// Returns true only when a new value was written and saved. An existing answer is kept unless
    /// replaceUnanswered is set and it is "pending" or "dismissed"; for example, previous "pending"
    /// with replaceUnanswered true and response "accepted" is replaced, while a previous "accepted"
    /// is never replaced.
    /// </summary>
    internal bool SavePurchaseIntentResponse(string offerId, string response, bool replaceUnanswered = false)
    {
        EnsureConfigured();
        bool hadPrevious = _snapshot.PurchaseIntentResponses.TryGetValue(offerId, out string? previous);
        if (hadPrevious && (!replaceUnanswered || previous != "pending" && previous != "dismissed"))
            return false;
        // Sending the already stored answer again skips the write.
        if (hadPrevious && previous == response) return false;
        _snapshot.PurchaseIntentResponses[offerId] = response;
        try { SaveNow(); }
        catch
        {
            // Undo puts back the old answer or removes the new key, so a failed save leaves the
            // dictionary as it was.
            if (hadPrevious) _snapshot.PurchaseIntentResponses[offerId] = previous!;
            else _snapshot.PurchaseIntentResponses.Remove(offerId);
            throw;
        }
        return true;
    }
    public bool HasUpcomingStory => _configured && GetNextStory() is not null;
    /// <summary>
    /// Before Configure, reports the 600-second default.
    /// </summary>
    public double RemainingEffectiveSeconds => _snapshot?.RemainingEffectiveSeconds ?? DefaultReceiveDelaySeconds;
    public IReadOnlyList<StorySignalDefinition> ReceivedStories => _sessionState?.ReceivedSignals ?? [];
    /// <summary>The immutable story order from the configured catalogue, regardless of runtime progress.</summary>
    public IReadOnlyList<StorySignalDefinition> ConfiguredStories => _configuredStories;

    /// <summary>All unlocked reasoning-reward signals that have not been received.</summary>
    public IReadOnlyList<StorySignalDefinition> UnreceivedReasoningRewards =>
        _rewards?.GetUnreceivedRewards(_receivedStoryIdSet) ?? Array.Empty<StorySignalDefinition>();

    /// <summary>Every story saved as received, including props and reasoning cards, in save order.</summary>
    public IReadOnlyList<StorySignalDefinition> SavedReceivedStories =>
        _receivedStoryIds.Select(id => _signalsById[id]).ToArray();

    /// <summary>
    /// Reads the pacing mode from project settings and loads the catalogue from the project
    /// resource path with it, then runs the full setup.
    /// </summary>
    public void Configure(MainSessionState sessionState, StoryProgressJsonStore? store = null)
    {
        StoryPacingMode pacing = StoryPacing.ReadProjectSetting();
        Configure(StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", pacing), sessionState, store, pacing);
    }

    /// <summary>
    /// One-shot setup; a second call throws. Order matters: first-contact seeding precedes
    /// RestoreProgress, _configured must be true before SaveNow or RecordWaitState can run, and
    /// rewards are unlocked only after the board is restored.
    /// </summary>
    public void Configure(StoryCatalog catalog, MainSessionState sessionState, StoryProgressJsonStore? store = null, StoryPacingMode pacing = StoryPacingMode.PlayerTest)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(sessionState);
        if (_configured) throw new InvalidOperationException("StoryRuntimeManager is already configured.");
        string pacingId = StoryPacing.GetId(pacing);
        _pacing = pacing;
        _sessionState = sessionState;
        _store = store ?? StoryProgressJsonStore.CreateDefault();
        _configuredStories = catalog.Chapters.SelectMany(chapter => chapter.Signals.OrderBy(signal => signal.Sequence)).ToArray();
        // Throws if two catalogue signals share an id.
        _signalsById = _configuredStories.ToDictionary(signal => signal.Id, StringComparer.Ordinal);
        _rewards = new(_configuredStories);
        _snapshot = _store.LoadOrCreate();
        // Any sign of earlier play; used only to decide whether a pacing change alone is worth
        // saving.
        bool dataStarted = _snapshot.OpeningStarted == true || _snapshot.FirstContactInitialized || _snapshot.RemainingEffectiveSeconds > 0 || _snapshot.ReceivedStoryIds.Count > 0 || !string.IsNullOrWhiteSpace(_snapshot.PendingStoryId);
        // A null OpeningStarted means the flag was never written; it is inferred below and the
        // result saved.
        bool legacyOpeningMigration = _snapshot.OpeningStarted is null;
        // Infers the flag from a running countdown, a pending id or any received id and writes it
        // back; e.g. a save with 120 seconds left and nothing received becomes started.
        bool startedOpening = _snapshot.OpeningStarted ?? (_snapshot.OpeningStarted = _snapshot.RemainingEffectiveSeconds > 0 || !string.IsNullOrWhiteSpace(_snapshot.PendingStoryId) || _snapshot.ReceivedStoryIds.Count > 0) == true;
        // Kept to detect whether restoring or reward handling changed the pending story, which
        // forces a save.
        string? savedPendingStoryId = _snapshot.PendingStoryId;
        // True only when first contact was just inserted and written; RestoreProgress then leaves
        // the saved countdown as it is.
        bool preserveCountdown = InitializeFirstContact();
        RestoreProgress(preserveCountdown);
        bool pacingChanged = _snapshot.StoryPacing != pacingId;
        // A changed pacing mode restarts the countdown for the next story, unless a timer-arrived
        // catalogue story is already pending.
        if (pacingChanged && (_pendingStory is null || _pendingStory.IsReasoningReward)) ResetDelayForNextStory();
        _snapshot.StoryPacing = pacingId;
        _configured = true;
        // Checkpoint taken because unlocking can clear the board; the catch below restores it.
        ReasoningManager.Checkpoint reasoningRecovery = Reasoning.Capture();
        StorySignalDefinition? pendingBeforeReward = _pendingStory;
        IReadOnlyList<string> newlyUnlocked = UnlockSatisfiedRewardsAndAdvanceStage();
        bool countdownReset = false;
        // While a reward blocks progress, a pending catalogue story is withdrawn and the countdown
        // restarts, so that story arrives again only once nothing blocks and the timer runs out.
        if (_rewards.GetBlockingReward(_receivedStoryIdSet) is not null && GetNextStory() is not null)
        {
            if (_pendingStory is not null && !_pendingStory.IsReasoningReward) _pendingStory = null;
            double delayBeforeReward = _snapshot.RemainingEffectiveSeconds;
            ResetDelayForNextStory();
            // Only a real change of the countdown value forces the save below.
            countdownReset = delayBeforeReward != _snapshot.RemainingEffectiveSeconds;
        }
        // An unlocked reward fills the pending slot if it is empty.
        OfferUnlockedReward();
        // Saves only when startup changed something worth persisting: new unlocks, a different
        // pending story, a reset countdown, a pacing change on a started save, or an inferred
        // opening flag.
        if ((newlyUnlocked.Count > 0 || savedPendingStoryId != _pendingStory?.Id || countdownReset || (pacingChanged && dataStarted) || (legacyOpeningMigration && HasStartedOpening)))
        {
            try { SaveNow(); }
            catch
            {
                // Undo reverts the board, unlocks and pending story, then rewrites the snapshot's
                // reasoning fields from that reverted state.
                Reasoning.Rollback(reasoningRecovery);
                _rewards.RollbackUnlocks(newlyUnlocked);
                _pendingStory = pendingBeforeReward;
                UpdateReasoningSnapshot();
                throw;
            }
        }
        // Replays restored progress into telemetry, one event per item.
        foreach (StorySignalDefinition story in SavedReceivedStories) Telemetry.Record("story_restored", id: story.Id, result: story.IsPropCard ? "prop" : "signal");
        foreach (string rewardId in _rewards.UnlockedRewardIds) Telemetry.Record("reward_restored", id: rewardId);
        foreach (StorySignalDefinition favorite in GetFavoriteStories()) Telemetry.Record("favorite_restored", id: favorite.Id);
        foreach (KeyValuePair<string, StoryReasonSlot> placement in Reasoning.Placements) Telemetry.Record("placement_restored", "Reason", placement.Key, target: SlotId(placement.Value));
        foreach (StoryReasonConnection connection in Reasoning.Connections) Telemetry.Record("connection_restored", "Reason", connection.FirstStoryId, target: connection.SecondStoryId);
        if (_pendingStory is not null) Telemetry.Record("signal_pending_restored", id: _pendingStory.Id);
        RecordWaitState();
    }

    /// <summary>
    /// Godot frame callback; frame time counts as effective story time only after Configure and
    /// while gameplay is active.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!_configured || !_gameplayActive) return;
        AdvanceEffectiveTime(delta);
    }

    /// <summary>
    /// Writes progress when the node leaves the scene tree; before Configure there is nothing to
    /// save.
    /// </summary>
    public override void _ExitTree()
    {
        if (_configured) SaveNow();
    }

    /// <summary>
    /// Returns early once started; the first call saves true, and a failed write sets the flag back
    /// to false.
    /// </summary>
    public void MarkOpeningStarted()
    {
        EnsureConfigured();
        if (HasStartedOpening) return;
        _snapshot.OpeningStarted = true;
        try { SaveNow(); }
        catch { _snapshot.OpeningStarted = false; throw; }
    }

    /// <summary>
    /// Activation can make a zero-delay or Roadshow story pending at once; if that throws, the
    /// previous flag is restored. Deactivation logs the wait state and then saves.
    /// </summary>
    public void SetGameplayActive(bool active)
    {
        bool previousGameplayActive = _gameplayActive;
        _gameplayActive = active;
        try
        {
            if (active && _configured) OfferImmediateSignal();
        }
        catch
        {
            _gameplayActive = previousGameplayActive;
            throw;
        }
        RecordWaitState();
        if (!active && _configured) SaveNow();
    }

    /// <summary>
    /// Counts effective seconds down toward the next story. Ignored while inactive, with a story
    /// pending, with no story left, for zero seconds or while a reward blocks; negative, NaN or
    /// infinite input throws. E.g. 5 seconds left and an 8-second step clamp to 0, make the next
    /// story pending, save and raise StoryAvailable.
    /// </summary>
    public void AdvanceEffectiveTime(double seconds)
    {
        EnsureConfigured();
        if (!double.IsFinite(seconds) || seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
        if (!_gameplayActive || HasPendingStory || GetNextStory() is null || seconds == 0 || _rewards.GetBlockingReward(_receivedStoryIdSet) is not null) return;
        _snapshot.RemainingEffectiveSeconds = Math.Max(0, _snapshot.RemainingEffectiveSeconds - seconds);
        // Accumulates toward the 30-second checkpoint save; at 60 frames per second that is about
        // 1800 frames of play.
        _checkpointElapsed += seconds;
        if (_snapshot.RemainingEffectiveSeconds <= 0)
        {
            _pendingStory = GetNextStory()!;
            _snapshot.PendingStoryId = _pendingStory.Id;
            SaveNow();
            Telemetry.Record("signal_arrived", id: _pendingStory.Id, result: "timer");
            RecordWaitState();
            StoryAvailable?.Invoke(_pendingStory);
        }
        else if (_checkpointElapsed >= CheckpointIntervalSeconds) SaveNow();
    }

    /// <summary>
    /// Returns null and logs no_pending_signal when nothing is pending; otherwise receives the
    /// pending story.
    /// </summary>
    public StorySignalDefinition? AcceptPendingStory()
    {
        EnsureConfigured();
        Telemetry.Record("receive_attempt", id: _pendingStory?.Id);
        if (_pendingStory is null) { Telemetry.Record("receive_result", id: null, result: "no_pending_signal"); return null; }
        return AcceptStory(_pendingStory);
    }

    /// <summary>
    /// Receives a reward by id whether or not it is the pending story; returns null when the
    /// rewards manager says it cannot be received.
    /// </summary>
    public StorySignalDefinition? AcceptReasoningReward(string storyId)
    {
        EnsureConfigured();
        Telemetry.Record("receive_attempt", id: storyId);
        if (!_rewards.CanReceive(storyId, _receivedStoryIdSet)) { Telemetry.Record("receive_result", id: storyId, result: "no_pending_signal"); return null; }
        return AcceptStory(_signalsById[storyId]);
    }

    /// <summary>
    /// Shared receive path: clears the pending slot if it held this story, records it, restarts the
    /// countdown unless it is a reasoning reward, and may promote another unlocked reward to
    /// pending. Session state, events and success telemetry change only after the save succeeds.
    /// </summary>
    private StorySignalDefinition? AcceptStory(StorySignalDefinition received)
    {
        StorySignalDefinition? previousPending = _pendingStory;
        double previousDelay = _snapshot.RemainingEffectiveSeconds;
        if (_pendingStory?.Id == received.Id) _pendingStory = null;
        _receivedStoryIds.Add(received.Id);
        _receivedStoryIdSet.Add(received.Id);
        // GetNextStory now skips the story just added, so the delay comes from the story after it;
        // accepting a reward leaves the countdown untouched.
        if (!received.IsReasoningReward) ResetDelayForNextStory();
        OfferUnlockedReward();
        try { SaveNow(); }
        catch
        {
            // The snapshot is also stripped, since SaveNow already copied the new id there before
            // the write failed.
            _receivedStoryIds.Remove(received.Id); _receivedStoryIdSet.Remove(received.Id);
            _snapshot.ReceivedStoryIds.Remove(received.Id);
            _snapshot.PendingStoryId = previousPending?.Id; _pendingStory = previousPending;
            _snapshot.RemainingEffectiveSeconds = previousDelay;
            Telemetry.Record("receive_result", id: received.Id, result: "save_failed");
            throw;
        }
        _sessionState.AddReceivedSignal(received);
        Telemetry.Record("receive_result", id: received.Id, result: "success");
        StoryReceived?.Invoke(received);
        RecordWaitState();
        // Announces a reward that OfferUnlockedReward promoted during this call.
        if (_pendingStory is not null && !ReferenceEquals(_pendingStory, previousPending))
            StoryAvailable?.Invoke(_pendingStory);
        return received;
    }

    /// <summary>Adds a signal exactly as supplied, without countdown or promotion.</summary>
    public bool RegisterReceivedStory(StorySignalDefinition story)
    {
        EnsureConfigured();
        ArgumentNullException.ThrowIfNull(story);
        if (story.IsPropCard) throw new ArgumentException("Prop cards must be collected through CaptureProp.", nameof(story));
        // Ids missing from the catalogue reach the session only and are never saved. Catalogued
        // ids are saved once, on first registration; session state changes only after the save.
        if (_signalsById.ContainsKey(story.Id) && _receivedStoryIdSet.Add(story.Id))
        {
            _receivedStoryIds.Add(story.Id);
            _snapshot.ReceivedStoryIds = new(_receivedStoryIds);
            try { SaveNow(); }
            catch { _receivedStoryIds.Remove(story.Id); _receivedStoryIdSet.Remove(story.Id); _snapshot.ReceivedStoryIds.Remove(story.Id); throw; }
        }
        // The return value comes from the session state, not from whether anything was saved.
        return _sessionState.AddReceivedSignal(story);
    }

    /// <summary>
    /// Collects a prop card from a received story. Repeating a capture returns the stored card with
    /// added false and no save. On the next Configure, RestoreProgress rebuilds a shot only if its
    /// source is a received model whose ModelPropAssetKeys contains the key.
    /// </summary>
    public StorySignalDefinition CaptureProp(string sourceStoryId, string propAssetKey, out bool added)
    {
        EnsureConfigured();
        Telemetry.Record("shot_attempt", id: sourceStoryId, target: propAssetKey);
        if (sourceStoryId is null || !_receivedStoryIdSet.Contains(sourceStoryId) || !_signalsById.TryGetValue(sourceStoryId, out var source))
            throw new InvalidOperationException("Receive the source story before collecting its props.");
        StorySignalDefinition propCard = StoryPropCard.Create(source, propAssetKey);
        added = false;
        if (_receivedStoryIdSet.Contains(propCard.Id)) { Telemetry.Record("shot_result", id: propCard.Id, result: "already_collected", target: sourceStoryId); return _signalsById[propCard.Id]; }
        // Registered in _signalsById before the lists, because SaveNow looks up every received id
        // there.
        _signalsById.Add(propCard.Id, propCard);
        _receivedStoryIds.Add(propCard.Id);
        _receivedStoryIdSet.Add(propCard.Id);
        try { SaveNow(); }
        catch
        {
            _signalsById.Remove(propCard.Id);
            _receivedStoryIds.Remove(propCard.Id);
            _receivedStoryIdSet.Remove(propCard.Id);
            // SaveNow had already rebuilt PropShots with this card, so every shot with this asset
            // key is removed.
            _snapshot.PropShots.RemoveAll(item => item.PropAssetKey == propAssetKey);
            Telemetry.Record("shot_result", id: propCard.Id, result: "save_failed");
            throw;
        }
        _sessionState.AddReceivedSignal(propCard);
        added = true;
        Telemetry.Record("shot_result", id: propCard.Id, result: "success", target: sourceStoryId);
        PropCardCollected?.Invoke();
        return propCard;
    }

    /// <summary>
    /// Tray cards: received non-text signals with Sequence above zero that are not on the board.
    /// When the rewards manager reports a current stage, only cards whose own id, or source story
    /// id for props, belongs to it are listed; null means no stage filter.
    /// </summary>
    public IReadOnlyList<StorySignalDefinition> GetUnplacedStories()
    {
        EnsureConfigured();
        var stageIds = _rewards.GetCurrentStageStoryIds(_receivedStoryIdSet);
        return _sessionState.ReceivedSignals
            .Where(story => story.Sequence > 0 && story.Kind != StorySignalKind.Text && !Reasoning.IsPlaced(story.Id))
            .Where(story => stageIds is null || stageIds.Contains(story.SourceStoryId ?? story.Id))
            .ToArray();
    }

    /// <summary>
    /// The reasoning state is captured first so a failed write restores the exact previous layout;
    /// Reasoning.Place gets the ids of received non-text cards as the allowed set.
    /// </summary>
    public StoryPlacementChange PlaceStory(string storyId, StoryReasonSlot target)
    {
        EnsureConfigured();
        Telemetry.Record("placement_attempt", "Reason", storyId, target: SlotId(target));
        ReasoningManager.Checkpoint recovery = Reasoning.Capture();
        StoryPlacementChange change = Reasoning.Place(storyId, target, GetReasoningCardIds());
        try { SaveNow(); }
        catch
        {
            Reasoning.Rollback(recovery);
            UpdateReasoningSnapshot();
            Telemetry.Record("placement_result", "Reason", storyId, "save_failed", SlotId(target));
            throw;
        }
        Telemetry.Record("placement_result", "Reason", storyId, "success", SlotId(target), change.RemovedConnectionCount);
        // A displaced card either went back to the tray or was swapped into the slot in
        // DisplacedTarget.
        if (change.DisplacedStoryId is not null)
            Telemetry.Record("placement_displaced", "Reason", change.DisplacedStoryId, change.DisplacedTarget is null ? "returned_to_tray" : "swapped", change.DisplacedTarget is StoryReasonSlot swappedInto ? SlotId(swappedInto) : null);
        return change;
    }

    /// <summary>
    /// The received check short-circuits first, so the indexer only sees ids that are also keys in
    /// _signalsById.
    /// </summary>
    public bool CanFavorite(string storyId) => _receivedStoryIdSet.Contains(storyId) && _signalsById[storyId].Sequence > 0 && _signalsById[storyId].Kind != StorySignalKind.Text;

    /// <summary>Toggles a saved received story's favourite state.</summary>
    public bool ToggleFavorite(StorySignalDefinition story)
    {
        EnsureConfigured();
        ArgumentNullException.ThrowIfNull(story);
        if (!CanFavorite(story.Id)) throw new InvalidOperationException("Only saved received stories can be favorited.");
        // Previous favourites are captured newest first so RestoreFavorites can put the order back
        // if the save throws.
        string[] previous = _sessionState.GetFavoriteSignalsNewestFirst().Select(item => item.Id).ToArray();
        bool added = _sessionState.ToggleFavorite(_signalsById[story.Id]);
        Telemetry.Record("favorite_attempt", id: story.Id);
        try { SaveNow(); Telemetry.Record("favorite_result", id: story.Id, result: added ? "added" : "removed"); return added; }
        catch { _sessionState.RestoreFavorites(previous); _snapshot.FavoriteStoryIds = previous.Where(CanFavorite).ToList(); Telemetry.Record("favorite_result", id: story.Id, result: "save_failed"); throw; }
    }

    /// <summary>
    /// Filters the session's favourites through CanFavorite, so text, Sequence-zero or unreceived
    /// stories are never returned or saved.
    /// </summary>
    public IReadOnlyList<StorySignalDefinition> GetFavoriteStories()
    {
        return _sessionState.GetFavoriteSignalsNewestFirst().Where(story => CanFavorite(story.Id)).ToArray();
    }

    /// <summary>
    /// Returns how many connections the move removed; a failed save restores the previous board.
    /// </summary>
    public int ReturnStoryToTray(string storyId)
    {
        EnsureConfigured();
        Telemetry.Record("tray_return_attempt", "Reason", storyId);
        ReasoningManager.Checkpoint recovery = Reasoning.Capture();
        int removedConnections = Reasoning.ReturnToTray(storyId, GetReasoningCardIds());
        try { SaveNow(); }
        catch { Reasoning.Rollback(recovery); UpdateReasoningSnapshot(); Telemetry.Record("tray_return_result", "Reason", storyId, "save_failed"); throw; }
        Telemetry.Record("tray_return_result", "Reason", storyId, "success", null, removedConnections);
        return removedConnections;
    }

    /// <summary>
    /// Toggling a link may satisfy a reward, which unlocks it, can clear the board on a stage
    /// change and can make the reward pending; all of that is reverted together if the save throws.
    /// Returns true when a connection was created.
    /// </summary>
    public bool ToggleConnection(string firstStoryId, string secondStoryId)
    {
        EnsureConfigured();
        Telemetry.Record("connection_attempt", "Reason", firstStoryId, target: secondStoryId);
        StorySignalDefinition? pendingBeforeReward = _pendingStory;
        ReasoningManager.Checkpoint recovery = Reasoning.Capture();
        bool created = Reasoning.ToggleConnection(firstStoryId, secondStoryId, GetReasoningCardIds());
        IReadOnlyList<string> unlocked = UnlockSatisfiedRewardsAndAdvanceStage();
        OfferUnlockedReward();
        try { SaveNow(); }
        catch { Reasoning.Rollback(recovery); _rewards.RollbackUnlocks(unlocked); _pendingStory = pendingBeforeReward; UpdateReasoningSnapshot(); Telemetry.Record("connection_result", "Reason", firstStoryId, "save_failed", secondStoryId); throw; }
        Telemetry.Record("connection_result", "Reason", firstStoryId, created ? "added" : "removed", secondStoryId);
        foreach (string rewardId in unlocked) Telemetry.Record("reward_unlocked", "Reason", rewardId);
        RecordWaitState();
        // OfferUnlockedReward only fills an empty slot, so a change here means a reward became
        // pending and the value is not null.
        if (!ReferenceEquals(_pendingStory, pendingBeforeReward))
            StoryAvailable?.Invoke(_pendingStory!);
        return created;
    }

    /// <summary>
    /// Unlocks every reward the board now satisfies. If a current stage existed and the stage after
    /// unlocking differs or is gone, the board is cleared; the unlocked ids are returned so callers
    /// can roll them back.
    /// </summary>
    private IReadOnlyList<string> UnlockSatisfiedRewardsAndAdvanceStage()
    {
        var previousStage = _rewards.GetCurrentStageStoryIds(_receivedStoryIdSet);
        var unlocked = _rewards.UnlockSatisfiedRewards(Reasoning, _receivedStoryIdSet);
        if (unlocked.Count == 0 || previousStage is null) return unlocked;
        var newStage = _rewards.GetCurrentStageStoryIds(_receivedStoryIdSet);
        if (newStage is null || !previousStage.SetEquals(newStage)) Reasoning.Clear();
        return unlocked;
    }

    /// <summary>
    /// Copies all in-memory progress into the snapshot, then writes it. Because the fields are
    /// overwritten before the write, callers that catch a failure must also repair the snapshot
    /// fields they changed. The checkpoint timer resets only after a successful write.
    /// </summary>
    public void SaveNow()
    {
        EnsureConfigured();
        // Prop cards are reconstructed from SourceStoryId at the next startup.
        _snapshot.ReceivedStoryIds = _receivedStoryIds.Where(id => !_signalsById[id].IsPropCard).ToList();
        _snapshot.PropShots = SavedReceivedStories.Where(story => story.IsPropCard).Select(story => new StoryPropShotSnapshot { SourceStoryId = story.SourceStoryId, PropAssetKey = story.AssetKey }).ToList();
        _snapshot.FavoriteStoryIds = GetFavoriteStories().Select(story => story.Id).ToList();
        // Ordinal sort keeps the saved list stable regardless of set enumeration order.
        _snapshot.DecryptedModelStoryIds = _decryptedModelStoryIds.OrderBy(id => id, StringComparer.Ordinal).ToList();
        UpdateReasoningSnapshot();
        try { _store.Save(_snapshot); }
        catch { Telemetry.Record("save_failed", result: "story_progress"); throw; }
        _checkpointElapsed = 0;
    }

    /// <summary>
    /// Sorted by slot and by id pair so identical boards serialize identically; rollbacks also call
    /// this to rewrite these fields from reverted state.
    /// </summary>
    private void UpdateReasoningSnapshot()
    {
        _snapshot.UnlockedReasoningRewardIds = [.. _rewards.UnlockedRewardIds];
        _snapshot.PendingStoryId = _pendingStory?.Id;
        _snapshot.Placements = Reasoning.Placements.OrderBy(item => item.Value.Category).ThenBy(item => item.Value.Column)
            .Select(item => new StoryPlacementSnapshot { StoryId = item.Key, Category = item.Value.Category, Column = item.Value.Column })
            .ToList();
        _snapshot.Connections = Reasoning.Connections.OrderBy(item => item.FirstStoryId, StringComparer.Ordinal).ThenBy(item => item.SecondStoryId, StringComparer.Ordinal)
            .Select(item => new StoryConnectionSnapshot { FirstStoryId = item.FirstStoryId, SecondStoryId = item.SecondStoryId })
            .ToList();
    }

    /// <summary>
    /// Category and column joined by a hyphen, used as the telemetry target.
    /// </summary>
    private static string SlotId(StoryReasonSlot slot) => $"{slot.Category}-{slot.Column}";

    /// <summary>
    /// Logs the wait state once per change. Priority: pending, then a blocking reward, then
    /// finished when no story remains, else running or paused from the gameplay flag. Repeated
    /// calls with the same state and id, such as running toward the same next story, send nothing.
    /// </summary>
    private void RecordWaitState()
    {
        if (!_configured) return;
        StorySignalDefinition? nextStory = GetNextStory();
        StorySignalDefinition? reasoningReward = _rewards.GetBlockingReward(_receivedStoryIdSet);
        string state = HasPendingStory ? "pending"
            : reasoningReward is not null ? "reasoning_required"
            : nextStory is null ? "finished"
            : _gameplayActive ? "running" : "paused";
        string? recordId = _pendingStory?.Id ?? reasoningReward?.Id ?? nextStory?.Id;
        string signature = state + ":" + recordId;
        if (_loggedWaitState == signature) return;
        _loggedWaitState = signature;
        // The value is the countdown at the moment the state changed.
        Telemetry.Record("story_wait", id: recordId, result: state, value: RemainingEffectiveSeconds);
    }

    /// <summary>
    /// Runs once per save, gated by FirstContactInitialized. When the opening already started and
    /// first contact is neither received nor pending, inserts it at the front of the received ids
    /// and writes straight to the store, since the in-memory lists are still empty and _configured
    /// is false. Returns true only after that write.
    /// </summary>
    private bool InitializeFirstContact()
    {
        if (_snapshot.FirstContactInitialized || !_signalsById.TryGetValue(FirstContactStoryId, out var first) || first.Kind != StorySignalKind.Text) return false;
        bool appendReceivedRecord = _snapshot.OpeningStarted == true && !_snapshot.ReceivedStoryIds.Contains(first.Id) && _snapshot.PendingStoryId != first.Id;
        // Set even when nothing is appended; it persists with the next save.
        _snapshot.FirstContactInitialized = true;
        if (!appendReceivedRecord) return false;
        _snapshot.ReceivedStoryIds.Insert(0, first.Id);
        try { _store.Save(_snapshot); } catch { _snapshot.ReceivedStoryIds.Remove(first.Id); _snapshot.FirstContactInitialized = false; throw; }
        return true;
    }

    /// <summary>
    /// Makes the next story pending at once when nothing is pending or blocking and either pacing
    /// is Roadshow or the story is text with a delay of exactly 0; a null delay does not qualify
    /// because null != 0 is true.
    /// </summary>
    private void OfferImmediateSignal()
    {
        if (HasPendingStory || _rewards.GetBlockingReward(_receivedStoryIdSet) is not null || GetNextStory() is not { } next || (_pacing != StoryPacingMode.Roadshow && (next.Kind != StorySignalKind.Text || next.ReceiveDelaySeconds != 0))) return;
        double previousDelay = _snapshot.RemainingEffectiveSeconds;
        // SaveNow writes PendingStoryId from _pendingStory, which is why the catch clears both.
        _pendingStory = next;
        _snapshot.RemainingEffectiveSeconds = 0;
        try { SaveNow(); }
        catch { _pendingStory = null; _snapshot.PendingStoryId = null; _snapshot.RemainingEffectiveSeconds = previousDelay; throw; }
        Telemetry.Record("signal_arrived", id: next.Id, result: "immediate");
        StoryAvailable?.Invoke(next);
    }

    /// <summary>
    /// Rebuilds in-memory progress from the snapshot, dropping duplicate or unknown received ids,
    /// shots not backed by a received model listing the key, favourites failing CanFavorite,
    /// invalid decryptions, and a pending id that is received, a prop or a locked reward.
    /// </summary>
    private void RestoreProgress(bool preserveCountdown = false)
    {
        foreach (string id in _snapshot.ReceivedStoryIds.Distinct(StringComparer.Ordinal))
        {
            if (!_signalsById.TryGetValue(id, out var story)) continue;
            _receivedStoryIds.Add(id);
            _receivedStoryIdSet.Add(id);
            _sessionState.AddReceivedSignal(story);
        }
        foreach (StoryPropShotSnapshot shot in _snapshot.PropShots)
        {
            if (shot?.SourceStoryId is null || shot.PropAssetKey is null || !_receivedStoryIdSet.Contains(shot.SourceStoryId) || !_signalsById.TryGetValue(shot.SourceStoryId, out StorySignalDefinition? source) || source.Kind != StorySignalKind.Model || source.IsPropCard || !source.ModelPropAssetKeys.Contains(shot.PropAssetKey)) continue;
            StorySignalDefinition propCard = StoryPropCard.Create(source, shot.PropAssetKey);
            if (_signalsById.ContainsKey(propCard.Id)) continue;
            _signalsById.Add(propCard.Id, propCard);
            _receivedStoryIds.Add(propCard.Id);
            _receivedStoryIdSet.Add(propCard.Id);
            _sessionState.AddReceivedSignal(propCard);
        }
        _sessionState.RestoreFavorites(_snapshot.FavoriteStoryIds.Where(CanFavorite));
        foreach (string modelStoryId in _snapshot.DecryptedModelStoryIds)
            if (!string.IsNullOrWhiteSpace(modelStoryId) && _receivedStoryIdSet.Contains(modelStoryId) && _signalsById.TryGetValue(modelStoryId, out StorySignalDefinition? modelStory) && modelStory.Kind == StorySignalKind.Model && !modelStory.IsPropCard)
                _decryptedModelStoryIds.Add(modelStoryId);
        _snapshot.DecryptedModelStoryIds = _decryptedModelStoryIds.OrderBy(id => id, StringComparer.Ordinal).ToList();
        _rewards.Restore(_snapshot.UnlockedReasoningRewardIds, _receivedStoryIdSet);
        if (!string.IsNullOrWhiteSpace(_snapshot.PendingStoryId) && !_receivedStoryIdSet.Contains(_snapshot.PendingStoryId) && _signalsById.TryGetValue(_snapshot.PendingStoryId, out var pending) && !pending.IsPropCard && (!pending.IsReasoningReward || _rewards.IsUnlocked(pending.Id))) _pendingStory = pending;
        else _snapshot.PendingStoryId = null;
        var cards = new HashSet<string>(_sessionState.ReceivedSignals.Where(story => story.Kind != StorySignalKind.Text).Select(story => story.Id), StringComparer.Ordinal);
        var placements = _snapshot.Placements.Select(item => new KeyValuePair<string, StoryReasonSlot>(item.StoryId, new(item.Category, item.Column)));
        // Connections with a blank end or linking a card to itself are skipped.
        var connections = _snapshot.Connections.Where(item => !string.IsNullOrWhiteSpace(item.FirstStoryId) && !string.IsNullOrWhiteSpace(item.SecondStoryId) && !string.Equals(item.FirstStoryId, item.SecondStoryId, StringComparison.Ordinal))
            .Select(item => new StoryReasonConnection(item.FirstStoryId, item.SecondStoryId));
        // The board may hold only received non-text cards.
        Reasoning.Restore(placements, connections, cards);
        // Countdown repair: 0 when no story remains; a fresh delay when nothing is pending and the
        // timer ran out; with nothing received, the saved time is capped at the first story's
        // delay, e.g. 600 saved and a 60-second first story give 60.
        if (preserveCountdown) return;
        if (GetNextStory() is null)
            _snapshot.RemainingEffectiveSeconds = 0;
        else if (_pendingStory is null && _snapshot.RemainingEffectiveSeconds <= 0)
            ResetDelayForNextStory();
        else if (_pendingStory is null && _receivedStoryIds.Count == 0)
            _snapshot.RemainingEffectiveSeconds = Math.Min(_snapshot.RemainingEffectiveSeconds, GetNextStory()!.ReceiveDelaySeconds ?? DefaultReceiveDelaySeconds);
    }

    /// <summary>
    /// First non-reward catalogue story not yet received; an earlier gap is returned even if later
    /// stories were received out of order.
    /// </summary>
    private StorySignalDefinition? GetNextStory() =>
        _configuredStories.FirstOrDefault(story => !story.IsReasoningReward && !_receivedStoryIdSet.Contains(story.Id));

    /// <summary>
    /// Never replaces an existing pending story; takes the first unreceived unlocked reward.
    /// </summary>
    private void OfferUnlockedReward()
    {
        _pendingStory ??= UnreceivedReasoningRewards.FirstOrDefault();
    }

    /// <summary>
    /// 0 under Roadshow pacing or when no story remains; otherwise the next story's delay, or 600
    /// seconds when it sets none.
    /// </summary>
    private void ResetDelayForNextStory()
    {
        StorySignalDefinition? next = GetNextStory();
        _snapshot.RemainingEffectiveSeconds = next is null || _pacing == StoryPacingMode.Roadshow ? 0 : next.ReceiveDelaySeconds ?? DefaultReceiveDelaySeconds;
    }

    /// <summary>
    /// Allowed card set for board edits: every received non-text signal in the session, prop cards
    /// included.
    /// </summary>
    private IReadOnlySet<string> GetReasoningCardIds() =>
        _sessionState.ReceivedSignals.Where(story => story.Kind != StorySignalKind.Text).Select(story => story.Id).ToHashSet(StringComparer.Ordinal);

    private void EnsureConfigured()
    {
        if (!_configured) throw new InvalidOperationException("StoryRuntimeManager must be configured before use.");
    }
}
