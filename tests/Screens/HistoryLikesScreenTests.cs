/*
 * Drives the History and Likes screens through a MainScreenNavigator on a design-sized host and
 * appends every intent the screens raise to _intents. ShowHistory and ShowLikes configure a screen
 * inside ShowConfigured, then step one frame so its cards are laid out before any assertion. Cards
 * are children of the Cards node. RingSlots maps each of the three rings to its child indices, so
 * RingIds reads a ring's visible records in slot order, while VisibleIds reads every visible card
 * in child order.
 */
using MisaDex.Start;
using Godot;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.History;
using MisaDex.Gameplay.Screens.Likes;
using MisaDex.Gameplay.Story;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Screens;

public sealed class HistoryLikesScreenTests
{
    private readonly SceneTree _tree = new();
    private readonly List<MainScreenIntent> _intents = [];
    private readonly MainScreenNavigator _navigator;

    public HistoryLikesScreenTests()
    {
        // The host has the design size, so screen and card rects are in design units.
        TestContent.MountBuiltIn();
        var host = new ScaledDesignScreenHost { Name = "FullScreenHost", Size = ScaledDesignScreenHost.DesignSize };
        _tree.Root.AddChild(host);
        // The screens' scene contents (card slots, filter buttons), as the start program hands them to the stand-in.
        StandInScenes.Register();
        // The navigator gets the registry's factory, _intents.Add as its intent route and a
        // SilentSfx that plays no cue.
        _navigator = new MainScreenNavigator(host, new MainScreenSceneRegistry().CreateFactory(), _intents.Add, new SilentSfx());
    }

    [Fact]
    public void HistoryListsReceivedSignalsInTheirArcsFiltersByKindAndOpensTheChosenOne()
    {
        var contact = Signal(1, "letter", StorySignalKind.Text);
        var scene = Signal(2, "scene", StorySignalKind.Model);
        var prop = Signal(9, "prop", StorySignalKind.Model, source: "scene");
        // Range(3, 5) gives sequences 3 to 7, so five images, image3 to image7, compete for ring
        // 1's four slots.
        var images = Enumerable.Range(3, 5).Select(seq => Signal(seq, $"image{seq}", StorySignalKind.Image)).ToArray();
        var video = Signal(8, "video", StorySignalKind.Video);
        // The list is given out of order, with prop first and the images reversed, so the ring
        // contents below show sorting by sequence rather than by input order.
        var history = ShowHistory([prop, .. images.Reverse(), contact, video, scene], [0, 0, 0]);

        // The eight records are the two models, five images and one video; the text signal goes to
        // the first-contact entry instead.
        Assert.Equal("03 SCROLLING ARCS / 08 SIGNAL RECORDS", history.GetNode<Label>("RecordCount").Text);
        Assert.True(history.HasFirstContactEntry);
        // Each ring takes its kind sorted by sequence, up to its slots: 2 models, 4 of 5 images, 1 video.
        Assert.Equal(["scene", "prop"], RingIds(history, 0, 4));
        Assert.Equal(["image3", "image4", "image5", "image6"], RingIds(history, 1, 4));
        Assert.Equal(["video"], RingIds(history, 2, 3));
        // Seven cards: 2 + 4 + 1, with image7 left out.
        Assert.Equal(7, history.VisibleCardCount);
        Assert.True(Card(history, 1).HasThumbnail);
        // Card 6 is ring 1's third slot and card 2 is ring 2's first; the layout arguments 4 and 1
        // are the filled slot counts of those rings.
        Assert.Equal(SignalCardRingLayout.Position(1, SignalCardRingLayout.Angle(1, 2, 4)), Card(history, 6).Position);
        Assert.Equal(SignalCardRingLayout.Position(2, SignalCardRingLayout.Angle(2, 0, 1)), Card(history, 2).Position);

        // The shell's Ring button opens the ring view with its backdrop and filters.
        var background = history.GetNode<TextureRect>("Background");
        // The clean backdrop is kept so the test can show that the ring view swaps in a different
        // texture.
        var clean = background.Texture;
        Assert.NotNull(clean);
        history.GetNode<Button>("SurfaceShell/RingButton").Click();
        Assert.Equal(HistoryScreenVisualState.Ring, history.VisualState);
        Assert.NotSame(clean, background.Texture);
        Assert.True(history.GetNode<Control>("RingControls").Visible);
        Filter(history, "ImageFilterButton").Click();
        Assert.Equal(HistoryRecordFilter.Image, history.SelectedFilter);
        Assert.Equal(["image3", "image4", "image5", "image6"], VisibleIds(history));
        Filter(history, "ScanFilterButton").Click();
        Assert.Equal(["scene", "prop"], VisibleIds(history));
        Assert.True(history.GetNode<Control>("RingControls/ScanFilters").Visible);
        // Of the two models, PropButton keeps the one built with a source story id and SceneButton
        // keeps the other.
        history.GetNode<Button>("RingControls/ScanFilters/SceneButton").Click();
        Assert.Equal(["scene"], VisibleIds(history));
        history.GetNode<Button>("RingControls/ScanFilters/PropButton").Click();
        Assert.Equal(["prop"], VisibleIds(history));
        // Pressing the active filter again returns to All.
        Filter(history, "ScanFilterButton").Click();
        Assert.Equal(HistoryRecordFilter.All, history.SelectedFilter);
        Assert.Equal(7, history.VisibleCardCount);

        // A double-click (two clicks at one place) on a card opens it; the first-contact entry opens the text signal.
        var card = Card(history, 3);
        // Press, release, press, release at the card's centre makes the double-click; only the
        // OpenSignalDetail intent it produces is checked.
        foreach (var pressed in new[] { true, false, true, false })
            _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = card.GetGlobalRect().GetCenter() });
        history.GetNode<Button>("FirstContactButton").Click();
        Assert.Equal([(MainScreenIntentKind.OpenSignalDetail, "image4"), (MainScreenIntentKind.OpenSignalDetail, "letter")],
            _intents.Select(intent => (intent.Kind, intent.Signal!.Id)));
    }

    [Fact]
    public void LikesListsTheFavouritesAndOpensOne()
    {
        // With no favourites, the empty state shows and focus falls on Back.
        var likes = ShowLikes([]);
        Assert.Equal("03 SCROLLING ARCS / 00 SAVED SIGNALS", likes.GetNode<Label>("RecordCount").Text);
        Assert.True(likes.GetNode<Label>("EmptyState").Visible);
        Assert.True(likes.GetNode<Button>("SurfaceShell/BackButton").HasFocus());

        var favourites = new[]
        {
            Signal(4, "image", StorySignalKind.Image), Signal(5, "video", StorySignalKind.Video),
            Signal(6, "model", StorySignalKind.Model),
        };
        likes = ShowLikes(favourites);
        Assert.Equal("03 SCROLLING ARCS / 03 SAVED SIGNALS", likes.GetNode<Label>("RecordCount").Text);
        Assert.False(likes.GetNode<Label>("EmptyState").Visible);
        // Child indices 0, 1 and 2 are the first slots of rings 0, 1 and 2, so the model comes
        // before the image and the video.
        Assert.Equal(["model", "image", "video"], VisibleIds(likes));
        Assert.True(Card(likes, 0).HasFocus());
        // Left inactive, as under a detail screen, Likes lets Escape pass.
        likes.Exit();
        _tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.Empty(_intents);
        likes.Enter();

        // A card taken out of the tree and put back is still selected by a click.
        var card = Card(likes, 2);
        likes.GetNode("Cards").RemoveChild(card);
        likes.GetNode("Cards").AddChild(card);
        card.Click();
        Assert.Equal("video", likes.SelectedRecordId);

        card.GrabFocus();
        _tree.PushInput(new InputEventKey { Keycode = Key.Enter, Pressed = true });
        // The click only selected the card, so the single intent comes from Enter, and it carries
        // the same definition object that was configured.
        var intent = Assert.Single(_intents);
        Assert.Equal(MainScreenIntentKind.OpenSignalDetail, intent.Kind);
        Assert.Same(favourites[1], intent.Signal);
        Assert.Equal("video", likes.SelectedRecordId);
    }

    [Fact]
    public void ReturningFromADetailScreenRestoresTheRingPositionAndView()
    {
        var images = Enumerable.Range(1, 6).Select(seq => Signal(seq, $"image{seq}", StorySignalKind.Image)).ToArray();
        var history = ShowHistory(images, [0, 0, 0]);
        // Two WheelDown steps with 0.2 s between them, which clears the throttle, set ring 1's
        // offset to 2, showing image3 to image6.
        Wheel(Card(history, 1), MouseButton.WheelDown);
        _tree.Advance(0.2);
        Wheel(Card(history, 1), MouseButton.WheelDown);
        Assert.Equal(["image3", "image4", "image5", "image6"], RingIds(history, 1, 4));
        var offsets = history.CaptureRingOffsets();
        // Showing Likes replaces History, so the next ShowHistory builds a fresh screen that only
        // the captured offsets can put back.
        _navigator.Show(MainScreenId.Likes);

        history = ShowHistory(images, offsets);
        Assert.Equal(["image3", "image4", "image5", "image6"], RingIds(history, 1, 4));

        var favourites = images.Take(5).ToArray();
        var likes = ShowLikes(favourites);
        // WheelUp on ring 1 wraps from image1 back to image5, the last of five. The click then
        // selects card 3, ring 1's second slot, which now holds image1.
        Wheel(Card(likes, 3), MouseButton.WheelUp);
        Card(likes, 3).Click();
        var state = likes.CaptureViewState();
        // Rings 0 and 2 hold nothing, so their front ids are null.
        Assert.Equal([null, "image5", null], state.FirstStoryIds);

        // The front card is found again by id, even after a new favourite came in ahead of it.
        likes = ShowLikes([images[5], .. favourites], state);
        Assert.Equal(["image5", "image6", "image1", "image2"], RingIds(likes, 1, 4));
        Assert.Equal("image1", likes.SelectedRecordId);
        Assert.True(Card(likes, 6).HasFocus());
    }

    [Fact]
    public void TheWheelStepsOnceAThrottleSpanPerRingAndDirection()
    {
        // The images fill ring 1 and the videos fill ring 2.
        var images = Enumerable.Range(1, 5).Select(seq => Signal(seq, $"image{seq}", StorySignalKind.Image)).ToArray();
        var videos = Enumerable.Range(6, 3).Select(seq => Signal(seq, $"video{seq}", StorySignalKind.Video)).ToArray();
        var history = ShowHistory([.. images, .. videos], [0, 0, 0]);

        Wheel(Card(history, 1), MouseButton.WheelDown);
        Wheel(Card(history, 1), MouseButton.WheelDown); // same ring and direction at once: dropped
        Wheel(Card(history, 2), MouseButton.WheelUp); // another ring has its own throttle
        // Ring 1 steps down once, to 1. Ring 2's WheelUp wraps back from 0 to 2, the last of three
        // videos.
        Assert.Equal([0, 1, 2], history.CaptureRingOffsets());
        Wheel(Card(history, 1), MouseButton.WheelUp); // a reversal passes at once
        Assert.Equal([0, 0, 2], history.CaptureRingOffsets());
        _tree.Advance(0.2);
        // After the 0.2 s throttle span, WheelUp from 0 wraps to 4, the last of five images.
        Wheel(Card(history, 1), MouseButton.WheelUp); // backwards wraps to the last record
        Assert.Equal([0, 4, 2], history.CaptureRingOffsets());
        Assert.Equal(["image5", "image1", "image2", "image3"], RingIds(history, 1, 4));

        // Off the cards nothing turns.
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true, Position = new Vector2(5, 5) });
        Assert.Equal([0, 4, 2], history.CaptureRingOffsets());
    }

    [Fact]
    public void EscapeClosesTheRingViewBeforeLeavingAndTheScanFilterTellsWhatIsMissing()
    {
        // The only model has no source id, so the Prop scan filter below leaves no card and shows
        // its empty notice.
        var history = ShowHistory([Signal(1, "scene", StorySignalKind.Model)], [0, 0, 0]);
        history.ToggleRingMenu();
        Filter(history, "ScanFilterButton").Click();
        history.GetNode<Button>("RingControls/ScanFilters/PropButton").Click();
        Assert.Equal(0, history.VisibleCardCount);
        var empty = history.GetNode<Label>("ScanEmptyState");
        Assert.True(empty.Visible);
        Assert.Equal("NO PROPS COLLECTED", empty.Text);

        // The first Escape only closes the ring view; the second, in the clean view, returns to
        // Main.
        _tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.Equal(HistoryScreenVisualState.Clean, history.VisualState);
        Assert.Empty(_intents);
        // Scan categories answer only in the ring view.
        history.GetNode<Button>("RingControls/ScanFilters/SceneButton").Click();
        Assert.Equal(HistoryScanFilter.Prop, history.SelectedScanFilter);
        _tree.PushInput(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Assert.Equal(MainScreenIntentKind.ReturnToMain, Assert.Single(_intents).Kind);
    }

    private HistoryScreen ShowHistory(StorySignalDefinition[] received, int[] offsets)
    {
        // As MainFlowController.ShowHistory configures it.
        _navigator.ShowConfigured<HistoryScreen>(MainScreenId.History, screen =>
        {
            // With placeholders off, only the given signals fill the cards, as the empty Likes
            // state confirms.
            screen.UseDemoPlaceholders = false;
            screen.Configure(received);
            screen.RestoreRingOffsets(offsets);
        });
        // One 16 ms frame lets the screen settle its cards before the test reads them.
        _tree.Step(0.016);
        return (HistoryScreen)_navigator.ActiveScreen!;
    }

    private LikesScreen ShowLikes(StorySignalDefinition[] favourites, LikesScreen.ViewState? view = null)
    {
        // As MainFlowController.ShowLikes configures it.
        _navigator.ShowConfigured<LikesScreen>(MainScreenId.Likes, screen =>
        {
            screen.UseDemoPlaceholders = false;
            screen.Configure(favourites);
            // A view state is restored only when the caller passes one.
            if (view != null) screen.RestoreViewState(view);
        });
        _tree.Step(0.016);
        return (LikesScreen)_navigator.ActiveScreen!;
    }

    /// <summary>
    /// Only a press is sent, at the card's centre, and no release follows.
    /// </summary>
    private void Wheel(Control card, MouseButton button) =>
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = button, Pressed = true, Position = card.GetGlobalRect().GetCenter() });

    /// <summary>
    /// Card children interleave the rings: ring 0 has children 0, 4, 7 and 10, ring 1 has 1, 3, 6
    /// and 9, and ring 2 has only 2, 5 and 8.
    /// </summary>
    private static readonly int[][] RingSlots = [[0, 4, 7, 10], [1, 3, 6, 9], [2, 5, 8]];

    private static SignalPreviewCardButton Card(Node screen, int index) => screen.GetNode("Cards").GetChild<SignalPreviewCardButton>(index);

    /// <summary>
    /// Takes the first slots indices of the ring and drops hidden cards, so a ring holding fewer
    /// records returns fewer ids.
    /// </summary>
    private static string?[] RingIds(Node screen, int ring, int slots) =>
        RingSlots[ring].Take(slots).Select(index => Card(screen, index)).Where(card => card.Visible).Select(card => card.RecordId).ToArray();

    private static string?[] VisibleIds(Node screen) =>
        screen.GetNode("Cards").GetChildren().OfType<SignalPreviewCardButton>().Where(card => card.Visible).Select(card => card.RecordId).ToArray();

    private static HistoryFilterButton Filter(Node screen, string name) => screen.GetNode<HistoryFilterButton>(name);

    /// <summary>
    /// Titles are the id in upper case. Image signals share one asset key, which lets their cards
    /// show a thumbnail, while other kinds get a key made from "missing." and the id.
    /// </summary>
    private static StorySignalDefinition Signal(int sequence, string id, StorySignalKind kind, string? source = null) =>
        new(sequence, id, id.ToUpperInvariant(), id, kind,
            kind == StorySignalKind.Image ? "ui.screen.favorites.background" : "missing." + id, sourceStoryId: source);

    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
