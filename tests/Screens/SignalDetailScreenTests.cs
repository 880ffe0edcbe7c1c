using MisaDex.Start;
using Godot;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.ImageDetail;
using MisaDex.Gameplay.Screens.TextDetail;
using MisaDex.Gameplay.Screens.VideoDetail;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Screens;

/// <summary>The Text, Image and Video detail screens, shown by MainScreenNavigator as the app shows them.</summary>
public sealed class SignalDetailScreenTests
{
    private static readonly IReadOnlyList<StorySignalDefinition> Signals =
        StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", StoryPacingMode.PlayerTest).Chapters[0].Signals;

    private readonly SceneTree _tree = new();
    private readonly List<MainScreenIntent> _intents = [];
    private readonly List<BetaLogAction> _log = [];
    // At the design size the screens are not scaled, so pointer positions are design positions.
    private readonly ScaledDesignScreenHost _host = new() { Name = "FullScreenHost", Size = ScaledDesignScreenHost.DesignSize };

    public SignalDetailScreenTests()
    {
        TestContent.MountBuiltIn();
        // The screens' scene contents, as the start program hands them to the stand-in.
        StandInScenes.Register();
        _tree.Root.AddChild(_host);
    }

    private T Show<T>(MainScreenId id, Action<T> configure) where T : MainScreenBase
    {
        var navigator = new MainScreenNavigator(_host, new MainScreenSceneRegistry().CreateFactory(), _intents.Add, new SilentSfx())
        {
            Telemetry = new BetaTelemetry(action => { _log.Add(action); return true; }),
        };
        navigator.ShowConfigured(id, configure);
        return Assert.IsType<T>(navigator.ActiveScreen);
    }

    private void Key(Key key) => _tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });

    private void Mouse(Vector2 position, bool pressed) =>
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = pressed, Position = position });

    [Fact]
    public void TextSignalOpensAndItsLetterRevealsSkipsAndScrolls()
    {
        var signal = Signals[0];
        var screen = Show<TextDetailScreen>(MainScreenId.TextDetail, text => text.Configure(signal, revealOnEnter: true));
        Label Text(string name) => screen.GetNode<Label>(name);

        Assert.Equal("S01 / FIRST CONTACT", Text("SignalCode").Text);
        Assert.Equal("THIS IS A REPEATING CARRIER.", Text("OpeningLine").Text);
        Assert.StartsWith("If you can read this", Text("LetterBody").Text);
        Assert.True(screen.IsRevealing);
        _tree.Advance(0.5);
        Assert.True(screen.IsRevealing);
        Assert.InRange(Text("OpeningLine").VisibleRatio, 0.01f, 0.99f);
        Assert.Equal(0f, Text("LetterBody").VisibleRatio);

        // Space skips the reveal: the whole letter shows at once.
        Key(Godot.Key.Space);
        Assert.False(screen.IsRevealing);
        Assert.Equal(1f, Text("LetterBody").VisibleRatio);
        Assert.Equal(1f, screen.GetNode<Control>("LetterPaper").Modulate.A);

        // The reading scroll as its layout leaves it for a long letter: 2000 px of text, 800 px in view.
        var scroll = screen.GetNode<ScrollContainer>("ReadingScroll");
        scroll.Size = new Vector2(1560, 800);
        scroll.GetVScrollBar().MaxValue = 2000;
        scroll.GetVScrollBar().Page = 800;
        Key(Godot.Key.Pagedown);
        Assert.Equal(680, scroll.ScrollVertical);
        Key(Godot.Key.End);
        Assert.Equal(1200, scroll.ScrollVertical);
        Key(Godot.Key.Pagedown);
        Assert.Equal(1200, scroll.ScrollVertical);
        Key(Godot.Key.Home);
        Assert.Equal(0, scroll.ScrollVertical);
        // Up and Down reach the focused reading scroll: a line is 1.5 times the 36 px body font.
        Key(Godot.Key.Down);
        Assert.Equal(54, scroll.ScrollVertical);
        Key(Godot.Key.Up);
        Assert.Equal(0, scroll.ScrollVertical);

        // The reveal plays once per Configure: coming back shows the letter whole.
        screen.Exit();
        screen.Enter();
        Assert.False(screen.IsRevealing);
        Key(Godot.Key.Escape);
        Assert.Equal(MainScreenIntentKind.ReturnToMain, Assert.Single(_intents).Kind);
    }

    [Fact]
    public void ImageSignalOpensWithItsInformationPanelAndCanBeLiked()
    {
        var signal = Signals[1];
        var screen = Show<ImageDetailScreen>(MainScreenId.ImageDetail, image => image.Configure(signal, isFavorite: false));
        Label Text(string name) => screen.GetNode<Label>(name);

        Assert.Equal(signal.Id, screen.DisplayedSignalId);
        Assert.True(screen.GetNode<TextureRect>("SignalImage").Visible);
        Assert.False(Text("Status").Visible);
        Assert.True(screen.GetNode<TextureRect>("InformationPaper").Visible);
        Assert.Equal(
            ["SURFACE FRAME", "A still frame of a shoreline under two suns.", "S02 / VISUAL", "IMAGE", "STORY.CH01.SIGNAL02", "SIGNAL READY", "1 × 1"],
            new[] { "Title", "StoryCaption", "SignalCode", "MediaType", "StableId", "ReadyState", "Dimensions" }.Select(name => Text(name).Text));
        // The paper's text is typed in on Enter.
        Assert.Equal(0f, Text("Title").VisibleRatio);
        _tree.Advance(1);
        Assert.Equal(1f, Text("ReadyState").VisibleRatio);

        // The photo opens the ring; its Liked button asks the app to save this signal.
        screen.GetNode<Button>("PhotoRingButton").Click();
        Assert.Equal(ImageDetailVisualState.Ring, screen.VisualState);
        screen.GetNode<ImageRingButton>("LikedButton").Click();
        var intent = Assert.Single(_intents);
        Assert.Equal(MainScreenIntentKind.ToggleFavorite, intent.Kind);
        Assert.Same(signal, intent.Signal);

        // The app answers with the saved state.
        screen.ApplyFavoriteState(true);
        Assert.Equal("SIGNAL READY / LIKED", Text("ReadyState").Text);
        Assert.True(screen.GetNode<ImageRingButton>("LikedButton").ButtonPressed);
        screen.ShowFavoriteError("COULD NOT SAVE FAVORITES — PLEASE TRY AGAIN");
        screen.ApplyFavoriteState(false);
        Assert.Equal("SIGNAL READY", Text("ReadyState").Text);
        Assert.False(screen.GetNode<Label>("FavoriteNotice").Visible);
    }

    [Fact]
    public void ImageWithAnAssetThatIsNotAnImageShowsTheLoadError()
    {
        // A video key in place of the image: the manifest type is checked before loading.
        var signal = new StorySignalDefinition(9, "story.test.image", "T09", "WRONG", StorySignalKind.Image, "video.story.ch01.signal03");
        var screen = Show<ImageDetailScreen>(MainScreenId.ImageDetail, image => image.Configure(signal, isFavorite: false));

        Assert.Equal("ASSET LOAD ERROR", screen.GetNode<Label>("Status").Text);
        Assert.False(screen.GetNode<TextureRect>("SignalImage").Visible);
        Assert.Null(screen.DisplayedSignalId);
        Assert.Contains(_log, action => action is { Event: "resource_failed", Result: "image_load_failed" });
        Assert.Throws<ArgumentException>(() => new ImageDetailScreen().Configure(Signals[2], false));
    }

    [Fact]
    public void ExportSendsTheSurveyAndWithTheSurveyOffOpensTheFormatChoice()
    {
        var signal = Signals[1];
        var screen = Show<ImageDetailScreen>(MainScreenId.ImageDetail, image => image.Configure(signal, isFavorite: false));
        // As MainFlowController sets it on every signal screen it activates.
        screen.ExportSurveyEnabled = true;
        // The scene gives each button its action; lookups that create a node leave the default.
        screen.GetNode<ImageRingButton>("ExportButton").Action = ImageRingAction.OpenExport;
        screen.ToggleRingMenu();
        screen.GetNode<ImageRingButton>("ExportButton").Click();

        var intent = Assert.Single(_intents);
        Assert.Equal((MainScreenIntentKind.SurveyAssetExport, signal), (intent.Kind, intent.Signal));
        Assert.Equal(ImageDetailVisualState.Ring, screen.VisualState);

        screen.ExportSurveyEnabled = false;
        screen.GetNode<ImageRingButton>("ExportButton").Click();
        Assert.Equal(ImageDetailVisualState.Export, screen.VisualState);
        Assert.True(screen.GetNode<TextureRect>("ExportDialog").Visible);
        Assert.True(screen.GetNode<ImageExportButton>("PngButton").HasFocus());
        // The ring toggle waits behind the dialog.
        screen.ToggleRingMenu();
        Assert.Equal(ImageDetailVisualState.Export, screen.VisualState);

        var jpg = screen.GetNode<ImageExportButton>("JpgButton");
        jpg.Action = ImageExportAction.SelectJpg;
        jpg.Click();
        Assert.Equal(ImageExportFormat.Jpg, screen.SelectedExportFormat);
        Assert.True(jpg.ButtonPressed);
        Assert.False(screen.GetNode<ImageExportButton>("PngButton").ButtonPressed);
        var export = screen.GetNode<ImageExportButton>("ExportImageButton");
        export.Action = ImageExportAction.ExportImageDemo;
        export.Click();
        Assert.Equal("PREVIEW ONLY: JPG EXPORT, NO FILE WRITTEN", screen.GetNode<Label>("ExportStatus").Text);

        // Escape steps back one level at a time, then to Main.
        Key(Godot.Key.Escape);
        Assert.Equal(ImageDetailVisualState.Ring, screen.VisualState);
        Assert.False(screen.GetNode<TextureRect>("ExportDialog").Visible);
        Key(Godot.Key.Escape);
        Key(Godot.Key.Escape);
        Assert.Equal(MainScreenIntentKind.ReturnToMain, _intents[^1].Kind);
    }

    [Fact]
    public void VideoSignalPlaysPausesScrubsAndChangesVolumeThroughItsArcs()
    {
        var signal = Signals[2];
        var screen = Show<VideoDetailScreen>(MainScreenId.VideoDetail, video => video.Configure(signal, isFavorite: false));
        var player = screen.GetNode<VideoStreamPlayer>("VideoPlayer");
        var progress = screen.GetNode<VideoArcSliderControl>("ProgressArc");
        var volume = screen.GetNode<VideoArcSliderControl>("VolumeArc");
        var glyph = screen.GetNode<Label>("PlayGlyph");

        Assert.Equal("DURATION 00:30", screen.GetNode<Label>("Duration").Text);
        Assert.False(screen.GetNode<Label>("Status").Visible);
        _tree.Advance(2);
        Assert.Equal(2, player.StreamPosition, 3);
        // The screen's frame runs before the player's, so the arc shows the previous frame.
        Assert.InRange(progress.Value, 1.95, 2);
        Assert.Equal(VideoPlaybackController.PauseGlyphText, glyph.Text);

        // Pause, then play again, from the playback control.
        screen.GetNode<Button>("PlaybackControl").Click();
        _tree.Advance(1);
        Assert.Equal(2, player.StreamPosition, 3);
        Assert.Equal(VideoPlaybackController.PlayGlyphText, glyph.Text);
        screen.GetNode<Button>("PlaybackControl").Click();
        Assert.Equal(["video_pause", "video_play"], _log.Where(action => action.Event.StartsWith("video_")).Select(action => action.Event));

        // A drag on the progress arc (its right edge, clear of the volume arc) holds the video and
        // seeks where it is let go: 80 % up the track is state 8 of 0..10, 24 s.
        var onProgress = progress.GlobalPosition + new Vector2(153, 56);
        Mouse(onProgress, true);
        _tree.Advance(1);
        Assert.Equal(2, player.StreamPosition, 3);
        Mouse(onProgress, false);
        Assert.Equal(24, player.StreamPosition, 3);
        _tree.Advance(1);
        Assert.Equal(25, player.StreamPosition, 3);
        Assert.Equal(24, _log[^1].Value);

        // Keys on the focused arcs: 25 s is state 8, one state down seeks to 21 s; the volume
        // steps down a fifth and then to silence.
        progress.GrabFocus();
        Key(Godot.Key.Down);
        Assert.Equal(21, player.StreamPosition, 3);
        volume.GrabFocus();
        Assert.Equal(1f, player.Volume);
        Key(Godot.Key.Down);
        Assert.Equal(0.8f, player.Volume, 3);
        Key(Godot.Key.Home);
        Assert.Equal(0f, player.Volume);

        // Leaving the screen pauses the video; coming back resumes it.
        screen.Exit();
        _tree.Advance(1);
        Assert.Equal(21, player.StreamPosition, 3);
        screen.Enter();
        _tree.Advance(1);
        Assert.Equal(22, player.StreamPosition, 3);
    }

    [Fact]
    public void VideoPlaysToItsEndAndPlayStartsItAgain()
    {
        var screen = Show<VideoDetailScreen>(MainScreenId.VideoDetail, video => video.Configure(Signals[2], isFavorite: false));
        var player = screen.GetNode<VideoStreamPlayer>("VideoPlayer");

        _tree.Advance(VideoStreamPlayer.StandInLength + 1);
        Assert.False(player.IsPlaying());
        Assert.Equal(VideoPlaybackController.PlayGlyphText, screen.GetNode<Label>("PlayGlyph").Text);
        Assert.Equal("video_complete", _log[^1].Event);

        screen.GetNode<Button>("PlaybackControl").Click();
        _tree.Advance(1);
        Assert.True(player.IsPlaying());
        Assert.Equal(1, player.StreamPosition, 3);
    }

    [Fact]
    public void VideoThatIsNotOgvIsUnavailableAndItsControlsStayOff()
    {
        // An image key in place of the video: the manifest says image/png.
        var signal = new StorySignalDefinition(9, "story.test.video", "T09", "WRONG", StorySignalKind.Video, "image.story.ch01.signal02");
        var screen = Show<VideoDetailScreen>(MainScreenId.VideoDetail, video => video.Configure(signal, isFavorite: false));

        Assert.Equal("T09\nVIDEO UNAVAILABLE", screen.GetNode<Label>("Status").Text);
        Assert.Equal("DURATION --:--", screen.GetNode<Label>("Duration").Text);
        Assert.True(screen.GetNode<Button>("PlaybackControl").Disabled);
        Assert.False(screen.GetNode<VideoArcSliderControl>("VolumeArc").Editable);
        Assert.False(screen.GetNode<VideoStreamPlayer>("VideoPlayer").IsPlaying());
    }

    [Fact]
    public void FormatTimeShowsMinutesAndSeconds()
    {
        Assert.Equal("00:00", VideoPlaybackController.FormatTime(0));
        Assert.Equal("01:15", VideoPlaybackController.FormatTime(75.9));
        Assert.Equal("61:01", VideoPlaybackController.FormatTime(3661));
        Assert.Equal("00:00", VideoPlaybackController.FormatTime(double.NaN));
    }

    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
