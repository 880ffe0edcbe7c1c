/*
 * Tests the story runtime on the shipped catalogue. It covers paced arrival of signals against
 * effective play time, restarting and migrating from the saved progress file, player choices, the
 * reasoning board that holds back the reward signal, and saves that fail. Start builds a runtime
 * on the same save path every time, so a second Start within a test reads what the first one
 * wrote. A telemetry sink collects the logged actions into _events. ReceiveThrough drives arrival,
 * and BreakSaves and MendSaves switch whether the store can write.
 */
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Story;

public sealed class StoryRuntimeTests : IDisposable
{
    private const string Catalog = "res://game_data/story/story_catalog_v1.json";
    private readonly TempDir _dir = new();
    /// <summary>
    /// Filled by the telemetry sink in Start and shared by every runtime a test starts.
    /// </summary>
    private readonly List<BetaLogAction> _events = [];
    private string SavePath => Path.Combine(_dir.Path, "progress", "story_progress.json");

    public void Dispose() => _dir.Dispose();

    // Configured as MainFlowController configures it: the welcome seed, the shipped catalogue and a store.
    private StoryRuntimeManager Start(StoryPacingMode pacing = StoryPacingMode.PlayerTest)
    {
        // The sink keeps each action it is given and returns true for all of them.
        var runtime = new StoryRuntimeManager { Telemetry = new BetaTelemetry(action => { _events.Add(action); return true; }) };
        // The session begins holding the welcome video at sequence 0; it appears in
        // ReceivedStories but not in SavedReceivedStories.
        var session = new MainSessionState(new[] { new StorySignalDefinition(0, "welcome-video", "WELCOME", "WELCOME TRANSMISSION", StorySignalKind.Video, "video.system.welcome_intro") });
        runtime.Configure(StoryCatalogReader.Load(Catalog, pacing), session, OfflineTestStoryProgress.CreateStore(SavePath), pacing);
        return runtime;
    }

    /// <summary>
    /// Turns gameplay on, then loops until the story is saved. An offered story is accepted;
    /// otherwise 1000 effective seconds pass so that the next one comes due. Stories before the
    /// target are received on the way.
    /// </summary>
    private static void ReceiveThrough(StoryRuntimeManager runtime, string storyId)
    {
        runtime.SetGameplayActive(true);
        while (!runtime.SavedReceivedStories.Any(story => story.Id == storyId))
        {
            if (runtime.HasPendingStory) runtime.AcceptPendingStory();
            else runtime.AdvanceEffectiveTime(1000);
        }
    }

    // Saves fail while a folder stands where the store writes its temporary file.
    private void BreakSaves() => Directory.CreateDirectory(SavePath + ".tmp");
    /// <summary>
    /// Removes the blocking folder so that saves work again.
    /// </summary>
    private void MendSaves() => Directory.Delete(SavePath + ".tmp");

    /// <summary>
    /// Record.Exception returns null when nothing is thrown, and null matches neither type, so a
    /// save that succeeds fails the assertion.
    /// </summary>
    private static void AssertSaveFails(Action action) =>
        Assert.True(Record.Exception(action) is IOException or UnauthorizedAccessException);

    [Fact]
    public void StoryArrivesAfterItsPacedTimeAndIsReceived()
    {
        var runtime = Start();
        var available = new List<string>();
        var received = new List<string>();
        runtime.StoryAvailable += story => available.Add(story.Id);
        runtime.StoryReceived += story => received.Add(story.Id);
        runtime.MarkOpeningStarted();

        // First contact is a text signal with zero delay, offered as soon as gameplay runs.
        runtime.SetGameplayActive(true);
        // With the opening marked as started, first contact is offered as soon as gameplay is
        // active.
        Assert.Equal("story.ch01.signal01", runtime.PendingStory?.Id);
        Assert.Equal(StorySignalKind.Text, runtime.AcceptPendingStory()!.Kind);
        // Accepting first contact starts the 120-second countdown to the next signal.
        Assert.Equal(120, runtime.RemainingEffectiveSeconds);

        // After 119.5 seconds, 0.5 seconds are left. The 5 seconds advanced while gameplay is
        // inactive do not count, and the last 0.5 completes the 120, so signal02 is offered.
        runtime.AdvanceEffectiveTime(119.5);
        Assert.False(runtime.HasPendingStory);
        runtime.SetGameplayActive(false);
        runtime.AdvanceEffectiveTime(5);
        Assert.False(runtime.HasPendingStory);
        runtime.SetGameplayActive(true);
        runtime.AdvanceEffectiveTime(0.5);

        Assert.Equal(["story.ch01.signal01", "story.ch01.signal02"], available);
        Assert.Equal("story.ch01.signal02", runtime.AcceptPendingStory()!.Id);
        Assert.Equal(["story.ch01.signal01", "story.ch01.signal02"], received);
        // ReceivedStories puts the welcome seed in front of the received signals.
        Assert.Equal(["welcome-video", "story.ch01.signal01", "story.ch01.signal02"], runtime.ReceivedStories.Select(story => story.Id));
        Assert.Contains(_events, action => action is { Event: "signal_arrived", ObjectId: "story.ch01.signal02", Result: "timer" });
    }

    [Fact]
    public void RoadshowOffersEveryStoryWithoutDelay()
    {
        var runtime = Start(StoryPacingMode.Roadshow);
        runtime.MarkOpeningStarted();
        runtime.SetGameplayActive(true);
        runtime.AcceptPendingStory();
        // Roadshow pacing sets no countdown, so any advance offers the next signal.
        Assert.Equal(0, runtime.RemainingEffectiveSeconds);
        runtime.AdvanceEffectiveTime(0.01);
        Assert.Equal("story.ch01.signal02", runtime.PendingStory?.Id);
    }

    [Fact]
    public void ProgressIsRestoredOnTheNextStart()
    {
        var first = Start();
        first.MarkOpeningStarted();
        ReceiveThrough(first, "story.ch01.signal02");
        // 100 seconds of the 180-second countdown to the next signal pass, and going inactive is
        // the last call made before the restart.
        first.AdvanceEffectiveTime(100);
        first.SetGameplayActive(false);

        var second = Start();
        Assert.True(second.HasStartedOpening);
        Assert.Equal(["story.ch01.signal01", "story.ch01.signal02"], second.SavedReceivedStories.Select(story => story.Id));
        // 180 - 100 = 80 seconds are restored.
        Assert.Equal(80, second.RemainingEffectiveSeconds);
        Assert.Contains(_events, action => action is { Event: "story_restored", ObjectId: "story.ch01.signal02", Result: "signal" });
    }

    [Fact]
    public void LegacySaveWithoutOpeningFlagMigrates()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
        // A schema 1 save with no opening or pacing fields, 30 seconds remaining, and only
        // signal02 received.
        File.WriteAllText(SavePath, """{"schema_version":1,"remaining_effective_seconds":30,"received_story_ids":["story.ch01.signal02"],"favorite_story_ids":null,"placements":null}""");

        var runtime = Start();

        // Received progress implies the opening was played; first contact is put in front of it.
        Assert.True(runtime.HasStartedOpening);
        Assert.Equal(["story.ch01.signal01", "story.ch01.signal02"], runtime.SavedReceivedStories.Select(story => story.Id));
        // The save names no pacing, so the countdown restarts under the current one.
        Assert.Equal(180, runtime.RemainingEffectiveSeconds);
        // The migration is written back: the reloaded file has both flags, the pacing name, and
        // first contact in front of signal02.
        var saved = new StoryProgressJsonStore(SavePath).LoadOrCreate();
        Assert.True(saved.OpeningStarted);
        Assert.True(saved.FirstContactInitialized);
        Assert.Equal("player-test", saved.StoryPacing);
        Assert.Equal(["story.ch01.signal01", "story.ch01.signal02"], saved.ReceivedStoryIds);
    }

    [Fact]
    public void FreshProfileIsNotWrittenUntilTheOpeningStarts()
    {
        var runtime = Start();
        // Start alone writes nothing, and the profile counts as not started.
        Assert.False(File.Exists(SavePath));
        Assert.False(runtime.HasStartedOpening);
        runtime.MarkOpeningStarted();
        // MarkOpeningStarted saves, so a new runtime on the same file sees the opening as started.
        Assert.True(Start().HasStartedOpening);
    }

    [Fact]
    public void PlayerChoicesAreSaved()
    {
        var first = Start();
        first.MarkOpeningStarted();
        ReceiveThrough(first, "story.ch01.signal04");
        var image = first.ReceivedStories.Single(story => story.Id == "story.ch01.signal02");
        var model = first.ReceivedStories.Single(story => story.Id == "story.ch01.signal04");
        Assert.True(first.ToggleFavorite(image));
        Assert.True(first.ToggleFavorite(model));
        // The first decryption returns true, and a repeat returns false.
        Assert.True(first.MarkModelDecrypted(model.Id));
        Assert.False(first.MarkModelDecrypted(model.Id));
        first.SaveReasonTutorialProgress(ReasonTutorialStep.Link, true);
        // A response can be saved once. A later one replaces it only with replaceUnanswered, which
        // replaces pending but not yes.
        Assert.True(first.SavePurchaseIntentResponse("offer_a", "pending"));
        Assert.False(first.SavePurchaseIntentResponse("offer_a", "yes"));
        Assert.True(first.SavePurchaseIntentResponse("offer_a", "yes", replaceUnanswered: true));
        Assert.False(first.SavePurchaseIntentResponse("offer_a", "no", replaceUnanswered: true));
        // Capturing a prop makes a prop card of the model's kind with the code S04 / P02, saved
        // among received stories under the prop-shot: prefix; capturing it again adds nothing.
        var prop = first.CaptureProp(model.Id, "model.story.ch01.signal04.prop02", out bool added);
        Assert.True(added);
        Assert.Equal(("S04 / P02", StorySignalKind.Model, true), (prop.Code, prop.Kind, prop.IsPropCard));

        var second = Start();
        // Favourites come back with the model first, the reverse of the order they were toggled
        // in.
        Assert.Equal([model.Id, image.Id], second.GetFavoriteStories().Select(story => story.Id));
        Assert.True(second.HasModelDecrypted(model.Id));
        Assert.Equal((ReasonTutorialStep.Link, true), (second.TutorialStep, second.ReasonRewardHintSeen));
        Assert.Equal("yes", second.GetPurchaseIntentResponse("offer_a"));
        Assert.Contains(second.SavedReceivedStories, story => story.Id == "prop-shot:model.story.ch01.signal04.prop02");
        second.CaptureProp(model.Id, "model.story.ch01.signal04.prop02", out added);
        Assert.False(added);
    }

    [Fact]
    public void DecryptionAndFavouritesRefuseWhatCannotBeSaved()
    {
        var runtime = Start();
        runtime.MarkOpeningStarted();
        ReceiveThrough(runtime, "story.ch01.signal02");
        // signal02 is an image, not a model, so decrypting it is an argument error; signal04 has
        // not been received yet, which is an invalid operation.
        Assert.Throws<ArgumentException>(() => runtime.MarkModelDecrypted("story.ch01.signal02"));
        Assert.Throws<InvalidOperationException>(() => runtime.MarkModelDecrypted("story.ch01.signal04"));
        // Text signals and the welcome video are not favourites.
        Assert.False(runtime.CanFavorite("story.ch01.signal01"));
        Assert.False(runtime.CanFavorite("welcome-video"));
    }

    [Fact]
    public void ReasoningBoardLinksUnlockAndGrantTheReward()
    {
        var runtime = Start();
        runtime.MarkOpeningStarted();
        ReceiveThrough(runtime, "story.ch01.signal04");
        runtime.CaptureProp("story.ch01.signal04", "model.story.ch01.signal04.prop01", out _);
        var offered = new List<string>();
        runtime.StoryAvailable += story => offered.Add(story.Id);

        // The reward blocks the timer; the tray shows only the stage's cards (and their props).
        Assert.True(runtime.IsReasoningRequired);
        runtime.AdvanceEffectiveTime(1000);
        Assert.False(runtime.HasPendingStory);
        Assert.Equal(["story.ch01.signal02", "story.ch01.signal03", "story.ch01.signal04", "prop-shot:model.story.ch01.signal04.prop01"],
            runtime.GetUnplacedStories().Select(story => story.Id));

        runtime.PlaceStory("story.ch01.signal02", new(StoryReasonCategory.Human, 1));
        runtime.PlaceStory("story.ch01.signal03", new(StoryReasonCategory.Human, 2));
        runtime.PlaceStory("story.ch01.signal04", new(StoryReasonCategory.Technology, 1));
        // Both link orders work: 03-02 is linked here, and 02-03 later.
        Assert.True(runtime.ToggleConnection("story.ch01.signal03", "story.ch01.signal02"));
        // Returning a card to the tray removes its links and returns 1, the one link it had.
        Assert.Equal(1, runtime.ReturnStoryToTray("story.ch01.signal03"));
        Assert.Empty(((IReasoningSession)runtime).Connections);
        runtime.PlaceStory("story.ch01.signal03", new(StoryReasonCategory.Human, 2));
        Assert.True(runtime.ToggleConnection("story.ch01.signal02", "story.ch01.signal03"));
        // A runtime started on the same file restores the three placements, so each placement is
        // saved as soon as it is made.
        Assert.Equal(3, Start().Reasoning.Placements.Count);
        Assert.True(runtime.ToggleConnection("story.ch01.signal03", "story.ch01.signal04"));

        // The last link unlocks the reward, ends the stage (clearing the board) and offers it.
        Assert.Equal(["story.ch01.signal05"], offered);
        Assert.Empty(runtime.Reasoning.Placements);
        Assert.False(runtime.IsReasoningRequired);
        Assert.Equal(["story.ch01.signal05"], runtime.UnreceivedReasoningRewards.Select(story => story.Id));
        // The reward is marked as a reasoning reward and leaves the unreceived list once accepted;
        // 300 seconds later signal27 is offered.
        Assert.True(runtime.AcceptPendingStory()!.IsReasoningReward);
        Assert.Empty(runtime.UnreceivedReasoningRewards);
        runtime.AdvanceEffectiveTime(300);
        Assert.Equal("story.ch01.signal27", runtime.PendingStory?.Id);
    }

    [Fact]
    public void UnlockedRewardIsOfferedAgainAfterRestart()
    {
        var first = Start();
        first.MarkOpeningStarted();
        ReceiveThrough(first, "story.ch01.signal04");
        first.PlaceStory("story.ch01.signal02", new(StoryReasonCategory.Human, 1));
        first.PlaceStory("story.ch01.signal03", new(StoryReasonCategory.Human, 2));
        // Here signal04 goes under Human, while the previous test used Technology; the same two
        // links unlock the reward in both cases.
        first.PlaceStory("story.ch01.signal04", new(StoryReasonCategory.Human, 3));
        first.ToggleConnection("story.ch01.signal02", "story.ch01.signal03");
        first.ToggleConnection("story.ch01.signal04", "story.ch01.signal03");

        var second = Start();
        // An unlocked reward that was not accepted is offered again on the next start, and it can
        // be accepted only once.
        Assert.Equal("story.ch01.signal05", second.PendingStory?.Id);
        Assert.Equal("story.ch01.signal05", second.AcceptReasoningReward("story.ch01.signal05")?.Id);
        Assert.Null(second.AcceptReasoningReward("story.ch01.signal05"));
    }

    [Fact]
    public void FailedSavesLeaveStateUnchanged()
    {
        var runtime = Start();
        runtime.MarkOpeningStarted();
        ReceiveThrough(runtime, "story.ch01.signal02");
        // Enough time passes for signal03 to be offered before saves are broken.
        runtime.AdvanceEffectiveTime(1000);
        var image = runtime.ReceivedStories.Single(story => story.Id == "story.ch01.signal02");
        BreakSaves();

        // Each call below throws from the failed save and leaves the runtime as it was: signal03
        // stays pending and unreceived, no favourite is set, the tutorial stays at Overview, and
        // the board stays empty.
        AssertSaveFails(() => runtime.AcceptPendingStory());
        Assert.Equal("story.ch01.signal03", runtime.PendingStory?.Id);
        Assert.DoesNotContain(runtime.ReceivedStories, story => story.Id == "story.ch01.signal03");
        AssertSaveFails(() => runtime.ToggleFavorite(image));
        Assert.Empty(runtime.GetFavoriteStories());
        AssertSaveFails(() => runtime.SaveReasonTutorialProgress(ReasonTutorialStep.Goal, true));
        Assert.Equal(ReasonTutorialStep.Overview, runtime.TutorialStep);
        AssertSaveFails(() => runtime.PlaceStory(image.Id, new(StoryReasonCategory.Nature, 4)));
        Assert.Empty(runtime.Reasoning.Placements);
        var catalogued = runtime.ConfiguredStories.Single(story => story.Id == "story.ch01.signal27");
        // Registering a catalogued story also fails and leaves it out of both lists, and the
        // failure is logged as receive_result save_failed.
        AssertSaveFails(() => runtime.RegisterReceivedStory(catalogued));
        Assert.DoesNotContain(runtime.ReceivedStories, story => story.Id == catalogued.Id);
        Assert.DoesNotContain(runtime.SavedReceivedStories, story => story.Id == catalogued.Id);
        Assert.Contains(_events, action => action is { Event: "receive_result", Result: "save_failed" });

        MendSaves();
        // Once saves work again, the same calls succeed, and the registered story is in the file
        // that a new runtime reads.
        Assert.True(runtime.RegisterReceivedStory(catalogued));
        Assert.Equal("story.ch01.signal03", runtime.AcceptPendingStory()?.Id);
        Assert.Contains(Start().SavedReceivedStories, story => story.Id == catalogued.Id);
    }
}
