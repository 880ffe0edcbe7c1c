/*
 * Drives the reasoning board screen through real Godot input and node lookups, against a story
 * runtime that the constructor fills with received stories and an offline progress store in a
 * temporary folder. Each test shows the screen through the navigator as the main flow does. It
 * then acts through key and mouse events pushed into the scene tree, button clicks or direct
 * placement calls. It checks the screen's counters, the runtime's placements and links, the
 * intents collected from the navigator, and the progress file read back from disk. Saves are made
 * to fail by putting a directory where the store's temporary file goes, and mended by removing it.
 */
using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Screens.Reason;
using MisaDex.Gameplay.Story;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Start;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Reason;

public sealed class ReasonScreenTests : IDisposable
{
    /// <summary>
    /// Story ids from chapter one. After the constructor, S02 to S04 are received, and S05 is the
    /// reward that completing the reasoning offers, as the reward test shows.
    /// </summary>
    private const string S02 = "story.ch01.signal02", S03 = "story.ch01.signal03", S04 = "story.ch01.signal04", S05 = "story.ch01.signal05";
    /// <summary>
    /// A prop model of S04; capturing it adds a tray card whose evidence id is "prop-shot:"
    /// followed by this id.
    /// </summary>
    private const string Prop01 = "model.story.ch01.signal04.prop01";
    private readonly TempDir _dir = new();
    private readonly SceneTree _tree = new();
    /// <summary>
    /// Every intent the navigator raises, in order; tests read the only one or the last one.
    /// </summary>
    private readonly List<MainScreenIntent> _intents = [];
    private readonly StoryRuntimeManager _runtime = new();
    private readonly MainScreenNavigator _navigator;
    /// <summary>
    /// The progress file inside the temporary folder; tests read it back with a fresh
    /// StoryProgressJsonStore to check what was persisted.
    /// </summary>
    private string SavePath => Path.Combine(_dir.Path, "story_progress.json");

    // The story runtime as MainFlowController configures it, on Roadshow pacing so stories come at once.
    public ReasonScreenTests()
    {
        TestContent.MountBuiltIn();
        // The screen's scene contents, as the start program hands them to the stand-in.
        StandInScenes.Register();
        // The host is given its design size before the navigator builds any screen in it.
        var host = new ScaledDesignScreenHost { Name = "FullScreenHost", Size = ScaledDesignScreenHost.DesignSize };
        _tree.Root.AddChild(host);
        // Passing _intents.Add as the intent sink records navigation requests instead of acting on
        // them, and SilentSfx keeps every cue silent.
        _navigator = new MainScreenNavigator(host, new MainScreenSceneRegistry().CreateFactory(), _intents.Add, new SilentSfx());
        // The session holds only the welcome video signal.
        var session = new MainSessionState(new[] { new StorySignalDefinition(0, "welcome-video", "WELCOME", "WELCOME TRANSMISSION", StorySignalKind.Video, "video.system.welcome_intro") });
        _runtime.Configure(StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", StoryPacingMode.Roadshow), session,
            OfflineTestStoryProgress.CreateStore(SavePath), StoryPacingMode.Roadshow);
        _runtime.MarkOpeningStarted();
        _runtime.SetGameplayActive(true);
        // Accepts pending stories one at a time and moves the clock one unit when none waits,
        // until S04 has arrived. The loop has no other exit, so it relies on the Roadshow catalog
        // delivering S04. The tray then starts with three cards, with S02 at the centre.
        while (!_runtime.ReceivedStories.Any(story => story.Id == S04))
        {
            if (_runtime.HasPendingStory) _runtime.AcceptPendingStory();
            else _runtime.AdvanceEffectiveTime(1);
        }
        // Gameplay is switched off again before any test shows the screen.
        _runtime.SetGameplayActive(false);
    }

    /// <summary>
    /// Deletes the temporary folder together with the progress file.
    /// </summary>
    public void Dispose() => _dir.Dispose();

    // Shown as MainFlowController.ShowReason shows it.
    private ReasonScreen ShowReason(ReasonScreen.ViewState? view = null)
    {
        // The callback configures the new screen before it is returned. It sets the runtime first,
        // then the tutorial state with the runtime's save method as its save callback, and applies
        // a captured view state last.
        _navigator.ShowConfigured<ReasonScreen>(MainScreenId.Reason, screen =>
        {
            screen.Configure(_runtime);
            screen.ConfigureTutorial(_runtime.TutorialStep, _runtime.ReasonRewardHintSeen, _runtime.SaveReasonTutorialProgress);
            if (view is not null) screen.RestoreViewState(view);
        });
        // ActiveScreen is the screen just shown. A second call replaces it with a new instance,
        // which the guide and restore tests use as a new visit.
        return (ReasonScreen)_navigator.ActiveScreen!;
    }

    /// <summary>
    /// The tray's centre card node; the tests treat it as the card holding SidebarCenterEvidenceId
    /// and the focus.
    /// </summary>
    private static ReasonEvidenceCardButton CenterCard(ReasonScreen screen) => screen.GetNode<ReasonEvidenceCardButton>("SidebarCards/SidebarCard04");

    /// <summary>
    /// Board cards are named after their story id with dots turned into underscores, since Godot
    /// node names cannot hold dots, so S02 is found as "Story_story_ch01_signal02". The search is
    /// recursive, and owned is false so that nodes added from code without an owner still match.
    /// </summary>
    private static ReasonEvidenceCardButton BoardCard(ReasonScreen screen, string storyId) =>
        (ReasonEvidenceCardButton)screen.FindChild("Story_" + storyId.Replace('.', '_'), true, false)!;

    /// <summary>
    /// Maps the centre of a slot's card rectangle from board coordinates to a canvas position
    /// through the drop surface's global transform, so a drag aims at the slot even when the board
    /// is scaled.
    /// </summary>
    private static Vector2 SlotPoint(ReasonScreen screen, StoryReasonSlot slot) =>
        ((Control)screen.FindChild("DropSurface", true, false)!).GetGlobalTransformWithCanvas()
        * (ReasonBoardLayout.GetCardPosition(slot) + ReasonBoardLayout.CardSize / 2);

    /// <summary>
    /// Returns the guide panel's title, or "closed" when the panel is hidden, so one string covers
    /// every guide state.
    /// </summary>
    private static string GuideTitle(ReasonScreen screen) =>
        screen.GetNode<Control>("Tutorial/Panel").Visible ? screen.GetNode<Label>("Tutorial/Panel/Title").Text : "closed";

    /// <summary>
    /// Pushes a key press only; no release event follows.
    /// </summary>
    private void Key(Key key) => _tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });

    private void Button(Vector2 at, bool pressed) =>
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = at });

    /// <summary>Presses a card, moves the pointer in two steps and releases it.</summary>
    private void Drag(ReasonEvidenceCardButton card, Vector2 to)
    {
        Vector2 from = card.GetGlobalRect().GetCenter();
        // The pointer is first moved onto the card, so the press starts from a hover over it.
        _tree.PushInput(new InputEventMouseMotion { Position = from });
        Button(from, true);
        // This 5 px step is smaller than the 7 px move that the next test shows does not start a
        // drag, so the drag begins only with the jump to the target.
        _tree.PushInput(new InputEventMouseMotion { Position = from + new Vector2(5, 0) });
        _tree.PushInput(new InputEventMouseMotion { Position = to });
        Button(to, false);
    }

    /// <summary>
    /// A directory at the store's .tmp path makes the next save fail, as the tests assert.
    /// MendSaves removes it, and because Directory.Delete is called without recursion, the
    /// directory must still be empty.
    /// </summary>
    private void BreakSaves() => Directory.CreateDirectory(SavePath + ".tmp");
    private void MendSaves() => Directory.Delete(SavePath + ".tmp");

    [Fact]
    public void TheTrayShowsReceivedEvidenceThroughItsFilters()
    {
        var screen = ShowReason();
        // After the constructor the tray holds the three received clues, with S02 at the centre
        // and focused. The type menu stays hidden until the All scope is chosen.
        Assert.Equal(3, screen.SidebarCardCount);
        Assert.Equal(S02, screen.SidebarCenterEvidenceId);
        Assert.True(CenterCard(screen).HasFocus());
        Assert.False(screen.GetNode<Control>("TrayFilters/Types").Visible);

        // All opens the type menu; Video keeps only the video clue.
        screen.GetNode<Button>("TrayFilters/Scope/AllButton").Click();
        Assert.True(screen.GetNode<Control>("TrayFilters/Types").Visible);
        screen.GetNode<Button>("TrayFilters/Types/VideoButton").Click();
        // Video leaves only S03 in the tray, so S03 becomes the centre, and the type menu stays
        // open.
        Assert.Equal((ReasonTrayFilter.Video, 1, S03), (screen.SelectedTrayFilter, screen.SidebarCardCount, screen.SidebarCenterEvidenceId));
        Assert.True(screen.GetNode<Control>("TrayFilters/Types").Visible);

        // Scan opens the model menu, whose Prop filter waits for a captured prop card.
        screen.GetNode<Button>("TrayFilters/Types/ScanButton").Click();
        Assert.True(screen.GetNode<Control>("TrayFilters/ScanFilters").Visible);
        screen.GetNode<Button>("TrayFilters/ScanFilters/PropButton").Click();
        Assert.Equal(0, screen.SidebarCardCount);
        Assert.Equal("NO UNPLACED PROPS", screen.GetNode<Label>("TrayEmptyState").Text);
        // Capturing a prop on the runtime updates the screen already shown, without a new visit:
        // the empty label hides and the prop shot takes the centre.
        _runtime.CaptureProp(S04, Prop01, out _);
        Assert.Equal("prop-shot:" + Prop01, screen.SidebarCenterEvidenceId);
        Assert.False(screen.GetNode<Label>("TrayEmptyState").Visible);

        screen.GetNode<Button>("TrayFilters/Scope/FavoritesButton").Click();
        // With nothing marked as a favorite, the empty label names favorites instead of props.
        Assert.Equal("NO UNPLACED FAVORITES", screen.GetNode<Label>("TrayEmptyState").Text);
        // S03 is marked on the runtime, then the scope is switched to All and back before the tray
        // is read, which leaves S03 as its single card.
        _runtime.ToggleFavorite(_runtime.ReceivedStories.Single(story => story.Id == S03));
        screen.GetNode<Button>("TrayFilters/Scope/AllButton").Click();
        screen.GetNode<Button>("TrayFilters/Scope/FavoritesButton").Click();
        Assert.Equal((1, S03), (screen.SidebarCardCount, screen.SidebarCenterEvidenceId));
    }

    [Fact]
    public void CardsArePlacedByKeyboardAndByDragReturnedToTheTrayAndLinked()
    {
        var screen = ShowReason();

        // M on the focused clue starts at the first free slot; arrows move the target, Enter places.
        Key(Godot.Key.M);
        Key(Godot.Key.Right);
        Key(Godot.Key.Right);
        Key(Godot.Key.Down);
        Key(Godot.Key.Enter);
        // From the first free slot (Human 1, as the failed-save test shows), two Rights and one
        // Down end at Technology 3.
        Assert.Equal(new StoryReasonSlot(StoryReasonCategory.Technology, 3), _runtime.Reasoning.Placements[S02]);
        // The placed card leaves the tray, and the next clue, S03, takes the centre.
        Assert.Equal((1, 2, S03), (screen.GraphCardCount, screen.SidebarCardCount, screen.SidebarCenterEvidenceId));

        // The next clue is dragged from the tray onto a board slot, here the far corner of the zoomed board.
        Drag(CenterCard(screen), SlotPoint(screen, new(StoryReasonCategory.Nature, 4)));
        Assert.False(screen.IsPointerStoryDragging);
        Assert.Equal(new StoryReasonSlot(StoryReasonCategory.Nature, 4), _runtime.Reasoning.Placements[S03]);

        // A board card taken out of the tree and put back still takes clicks.
        var moved = BoardCard(screen, S02);
        var board = moved.GetParent();
        board.RemoveChild(moved);
        board.AddChild(moved);

        // Clicking two board cards in turn links them; the same pair again unlinks them.
        BoardCard(screen, S02).Click();
        // The first click only selects the card.
        Assert.Equal(S02, screen.SelectedEvidenceId);
        BoardCard(screen, S03).Click();
        Assert.Equal([new StoryReasonConnection(S02, S03)], _runtime.Reasoning.Connections);
        // Clicking the same pair in the opposite order matches the existing link and removes it.
        // The last two clicks link the pair again for the next step.
        BoardCard(screen, S03).Click();
        BoardCard(screen, S02).Click();
        Assert.Equal(0, screen.ConnectionCount);
        BoardCard(screen, S03).Click();
        BoardCard(screen, S02).Click();

        // A board card dropped on the tray goes back to it and takes its link with it.
        Drag(BoardCard(screen, S02), ReasonScreen.SidebarInteractionBounds.GetCenter());
        Assert.False(_runtime.Reasoning.IsPlaced(S02));
        // One card stays on the board, no link remains, and S02 is back in the tray beside S04.
        Assert.Equal((1, 0, 2), (screen.GraphCardCount, screen.ConnectionCount, screen.SidebarCardCount));
        // The placements saved on disk, read with a fresh store, equal the runtime's, so the
        // return to the tray was persisted.
        Assert.Equal(_runtime.Reasoning.Placements, new StoryProgressJsonStore(SavePath).LoadOrCreate().Placements
            .ToDictionary(entry => entry.StoryId!, entry => new StoryReasonSlot(entry.Category, entry.Column)));
    }

    [Fact]
    public void PlacementModeAndDragsEndWithoutMovingWhenNothingIsChosen()
    {
        var screen = ShowReason();

        // Escape ends keyboard placement first; only a second Escape leaves the board.
        Key(Godot.Key.M);
        // The first Escape only leaves placement mode, so no intent is raised and the following
        // Enter places nothing.
        Key(Godot.Key.Escape);
        Assert.Empty(_intents);
        Key(Godot.Key.Enter);
        Assert.Empty(_runtime.Reasoning.Placements);
        Key(Godot.Key.Escape);
        // With placement mode already ended, Escape leaves the board by asking to return to the
        // main screen.
        Assert.Equal(MainScreenIntentKind.ReturnToMain, _intents.Single().Kind);

        // A short press is no drag, and a drop beside the board places nothing.
        var card = CenterCard(screen);
        Vector2 at = card.GetGlobalRect().GetCenter();
        _tree.PushInput(new InputEventMouseMotion { Position = at });
        Button(at, true);
        // A 7 px move does not start a drag.
        _tree.PushInput(new InputEventMouseMotion { Position = at + new Vector2(7, 0) });
        Assert.False(screen.IsPointerStoryDragging);
        Button(at, false);
        _tree.Advance(0.5); // a press this soon after would be a double-click
        // The target lies beside the board, so the drop places nothing and the clue stays in the
        // tray.
        Drag(card, new Vector2(2400, 1300));
        Assert.Empty(_runtime.Reasoning.Placements);
        Assert.Equal(3, screen.SidebarCardCount);
    }

    [Fact]
    public void AFailedMoveSaveShowsItsErrorAndEnterRetriesIt()
    {
        var screen = ShowReason();
        Key(Godot.Key.M);
        BreakSaves();
        // The save fails, so the placement is not applied: the runtime and the board stay empty
        // and the error label shows.
        Key(Godot.Key.Enter);
        Assert.Equal("MOVE\nNOT SAVED", screen.GetNode<Label>("ConnectionError").Text);
        Assert.Empty(_runtime.Reasoning.Placements);
        Assert.Equal(0, screen.GraphCardCount);

        MendSaves();
        // Placement mode is still active after the failure, so Enter retries at the same first
        // free slot and now succeeds.
        Key(Godot.Key.Enter);
        Assert.Equal(new StoryReasonSlot(StoryReasonCategory.Human, 1), _runtime.Reasoning.Placements[S02]);
        Assert.Equal(1, screen.GraphCardCount);
    }

    [Fact]
    public void ACompletedReasoningOffersItsRewardWhichIsReceived()
    {
        var screen = ShowReason();
        var preview = screen.GetNode<Control>("RewardPreview");
        Assert.False(preview.Visible);
        // PlaceStoryAt places cards without input, here putting all three clues in one category.
        screen.PlaceStoryAt(S02, new(StoryReasonCategory.Human, 1));
        screen.PlaceStoryAt(S03, new(StoryReasonCategory.Human, 2));
        screen.PlaceStoryAt(S04, new(StoryReasonCategory.Human, 3));
        BoardCard(screen, S02).Click();
        BoardCard(screen, S03).Click();
        // A single link does not complete the reasoning.
        Assert.False(preview.Visible);
        BoardCard(screen, S03).Click();
        BoardCard(screen, S04).Click();

        // The second link completes the reasoning: the reward card enters and takes focus.
        var root = (Control)Assert.Single(preview.GetChildren());
        var card = root.GetNode<SignalPreviewCardButton>("Card");
        Assert.True(preview.Visible);
        Assert.Equal(S05, card.Signal!.Id);
        Assert.True(screen.IsRewardPreviewAnimating);
        Assert.True(card.HasFocus());
        // The entrance animation ends within half a second of tree time.
        _tree.Advance(0.5);
        Assert.False(screen.IsRewardPreviewAnimating);

        // Choosing the card asks to receive the reward, as MainFlowController does.
        card.Click();
        Assert.Equal((MainScreenIntentKind.ReceiveReasoningReward, S05), (_intents[^1].Kind, _intents[^1].Signal!.Id));
        // The screen only raises the intent. Once the test accepts the reward on the runtime, the
        // preview hides and its card is removed.
        _runtime.AcceptReasoningReward(S05);
        Assert.Contains(_runtime.ReceivedStories, story => story.Id == S05);
        Assert.False(preview.Visible);
        Assert.Empty(preview.GetChildren());
    }

    [Fact]
    public void TheGuideAdvancesWithThePlayerAndIsSaved()
    {
        // Reads the step from a fresh store on each call, so it reports what is on disk rather
        // than the runtime's copy.
        ReasonTutorialStep Saved() => new StoryProgressJsonStore(SavePath).LoadOrCreate().ReasonTutorialStep;
        var screen = ShowReason();
        Button primary = screen.GetNode<Button>("Tutorial/Panel/PrimaryButton");
        Assert.Equal("RECEIVER GUIDE  /  1 OF 4", GuideTitle(screen));
        primary.Click();
        Assert.Equal(("ARRANGE A CLUE  /  2 OF 4", ReasonTutorialStep.Place), (GuideTitle(screen), Saved()));
        // The primary button is disabled on the place step, which advances only when a card is
        // placed.
        Assert.True(primary.Disabled);

        // Placing a card and making a link advance the guide, each saved.
        screen.PlaceStoryAt(S02, new(StoryReasonCategory.Human, 1));
        Assert.Equal(("CONNECT TWO CLUES  /  3 OF 4", ReasonTutorialStep.Link), (GuideTitle(screen), Saved()));
        // Back returns to the place step and saves it. Placing S03 then moves to the link step
        // again, and the link that follows reaches the goal.
        screen.GetNode<Button>("Tutorial/Panel/BackButton").Click();
        Assert.Equal(ReasonTutorialStep.Place, Saved());
        screen.PlaceStoryAt(S03, new(StoryReasonCategory.Human, 2));
        BoardCard(screen, S02).Click();
        BoardCard(screen, S03).Click();
        Assert.Equal(("FOLLOW THE SIGNAL  /  4 OF 4", ReasonTutorialStep.Goal), (GuideTitle(screen), Saved()));

        // A failed save waits as a retry; the retry saves the step.
        BreakSaves();
        primary.Click();
        // The title shows the error while the runtime keeps the goal step, so the failed step was
        // not taken.
        Assert.Equal(("GUIDE NOT SAVED", ReasonTutorialStep.Goal), (GuideTitle(screen), _runtime.TutorialStep));
        MendSaves();
        primary.Click();
        Assert.Equal(("closed", ReasonTutorialStep.Completed), (GuideTitle(screen), Saved()));

        // Help replays the guide from the start; a new visit stays closed.
        screen.GetNode<Button>("Tutorial/HelpButton").Click();
        Assert.Equal("RECEIVER GUIDE  /  1 OF 4", GuideTitle(screen));
        // The runtime holds Completed, so a new screen opens with the guide closed.
        Assert.Equal("closed", GuideTitle(ShowReason()));
    }

    [Fact]
    public void TheRewardHintShowsOnceAfterTheGuide()
    {
        // The guide starts as skipped and the reward hint as unseen.
        _runtime.SaveReasonTutorialProgress(ReasonTutorialStep.Skipped, false);
        var screen = ShowReason();
        Assert.Equal("closed", GuideTitle(screen));
        screen.PlaceStoryAt(S02, new(StoryReasonCategory.Human, 1));
        screen.PlaceStoryAt(S03, new(StoryReasonCategory.Human, 2));
        screen.PlaceStoryAt(S04, new(StoryReasonCategory.Human, 3));
        // The ids are clicked in pairs, S02 with S03 and then S03 with S04, making the two links
        // that complete the reasoning.
        foreach (string id in new[] { S02, S03, S03, S04 }) BoardCard(screen, id).Click();
        Assert.Equal("NEW SIGNAL UNLOCKED", GuideTitle(screen));

        screen.GetNode<Button>("Tutorial/Panel/PrimaryButton").Click();
        Assert.Equal("closed", GuideTitle(screen));
        // Closing the hint saves it as seen on disk, which keeps it closed on the next visit.
        Assert.True(new StoryProgressJsonStore(SavePath).LoadOrCreate().ReasonRewardHintSeen);
        Assert.Equal("closed", GuideTitle(ShowReason()));
    }

    [Fact]
    public void TheViewIsRestoredWhenReturningFromAClueDetail()
    {
        // The prop is captured before the screen opens, so it is in the tray from the start.
        _runtime.CaptureProp(S04, Prop01, out _);
        var screen = ShowReason();
        screen.GetNode<Button>("TrayFilters/Scope/AllButton").Click();
        screen.GetNode<Button>("TrayFilters/Types/ScanButton").Click();
        // The wheel over the tray browses it.
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true, Position = ReasonScreen.SidebarInteractionBounds.GetCenter() });
        Assert.Equal("prop-shot:" + Prop01, screen.SidebarCenterEvidenceId);

        // A double-click (two clicks at one place) on the centre clue asks for its detail, shown as the detail presenter does.
        Vector2 centre = CenterCard(screen).GetGlobalRect().GetCenter();
        // Press, release, press, release at one point. Exactly one intent results, so the first
        // click alone opens nothing.
        foreach (bool pressed in new[] { true, false, true, false }) Button(centre, pressed);
        var intent = _intents.Single();
        Assert.Equal((MainScreenIntentKind.OpenSignalDetail, "prop-shot:" + Prop01), (intent.Kind, intent.Signal!.Id));
        // The view is captured before the detail screen replaces the board.
        var view = screen.CaptureViewState();
        _navigator.ShowConfigured<ModelDetailScreen>(MainScreenId.ModelDetail, detail => detail.Configure(intent.Signal, isFavorite: false));

        var restored = ShowReason(view);
        // The restored screen brings back the Scan filter, the centre card and the scan menu, with
        // the type menu closed.
        Assert.Equal((ReasonTrayFilter.Scan, "prop-shot:" + Prop01), (restored.SelectedTrayFilter, restored.SidebarCenterEvidenceId));
        Assert.True(restored.GetNode<Control>("TrayFilters/ScanFilters").Visible);
        Assert.False(restored.GetNode<Control>("TrayFilters/Types").Visible);
    }

    /// <summary>
    /// A sound sink that plays nothing, handed to the navigator.
    /// </summary>
    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
