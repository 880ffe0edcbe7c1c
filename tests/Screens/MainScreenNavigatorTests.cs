/*
 * Checks MainScreenNavigator and the screens it hosts on a 1280×720 host. Each Navigator call
 * attaches the host and routes every intent into _intents. WithProbe builds a factory whose
 * Settings entry creates ProbeScreen, which counts Enter and Exit calls and raises intents on
 * request. Opening bypasses the navigator: it reads a StartupVideoScreen already under the host by
 * name and keeps only the results of opening_result telemetry events. The indicator tests push
 * story availability and AI usage summaries to the shown screen as the app would.
 */
using Godot;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Screens;

public sealed class MainScreenNavigatorTests : IDisposable
{
    /// <summary>
    /// Holds the progress file of the story indicator test and is removed by Dispose.
    /// </summary>
    private readonly TempDir _dir = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so built-in content is mounted before each one.
    /// </summary>
    public MainScreenNavigatorTests() => TestContent.MountBuiltIn();

    public void Dispose() => _dir.Dispose();

    private readonly SceneTree _tree = new();
    private readonly List<MainScreenIntent> _intents = [];
    private readonly ScaledDesignScreenHost _host = new() { Name = "FullScreenHost", Size = new Vector2(1280, 720) };

    // Built as MainFlowController builds it: the registry's factory, the host and the intent route.
    private MainScreenNavigator Navigator(MainScreenFactory? factory = null)
    {
        // Adds the host to the root on every call, so each test builds one navigator.
        _tree.Root.AddChild(_host);
        return new MainScreenNavigator(_host, factory ?? new MainScreenSceneRegistry().CreateFactory(), _intents.Add, new SilentSfx());
    }

    [Fact]
    public void MainShowsItsButtonsAndEachSendsItsIntent()
    {
        var navigator = Navigator();
        var activated = new List<MainScreenBase>();
        // Collects every ScreenActivated call, to show that Show raises it once for the new
        // screen.
        navigator.ScreenActivated += activated.Add;

        navigator.Show(MainScreenId.Main);

        var main = Assert.IsType<MainScreen>(navigator.ActiveScreen);
        Assert.Equal([main], activated);
        Assert.Same(_host, main.GetParent());
        // The design is scaled to fit the host: 1280×720 is half of 2560×1440.
        Assert.Equal(new Vector2(0.5f, 0.5f), main.Scale);
        Assert.Equal(5, main.Buttons.Count);
        Assert.All(main.Buttons, button => Assert.True(button.IsVisibleInTree()));
        Assert.True(main.Buttons[0].HasFocus());
        // Clicking the five buttons in order yields one intent each, in button order.
        foreach (var button in main.Buttons) button.Click();
        Assert.Equal(
            [MainScreenIntentKind.OpenSystem, MainScreenIntentKind.OpenReason, MainScreenIntentKind.OpenLikes,
             MainScreenIntentKind.OpenHistory, MainScreenIntentKind.OpenReceive],
            _intents.Select(intent => intent.Kind));
        Assert.All(_intents, intent => Assert.Null(intent.Signal));

        // The shell's Dock asks for the desktop widget; Main has no Back.
        main.GetNode<Button>("SurfaceShell/DockButton").Click();
        // Read from the end, since the five button intents are already recorded.
        Assert.Equal(MainScreenIntentKind.ShowEdgeWidget, _intents[^1].Kind);
        Assert.False(main.GetNode<Button>("SurfaceShell/BackButton").Visible);
    }

    [Fact]
    public void NavigatorShowsTheAskedScreenAndDetachesThePreviousOne()
    {
        var navigator = Navigator(WithProbe());
        navigator.Show(MainScreenId.Main);
        var main = (MainScreen)navigator.ActiveScreen!;

        // Asking for the shown screen keeps it, without a second Enter.
        navigator.Show(MainScreenId.Main);
        Assert.Same(main, navigator.ActiveScreen);

        ProbeScreen? configuredBeforeReady = null;
        // The callback sees the new screen before it is ready, and Enter runs exactly once after
        // the callback.
        navigator.ShowConfigured<ProbeScreen>(MainScreenId.Settings, screen =>
        {
            Assert.False(screen.IsNodeReady());
            configuredBeforeReady = screen;
        });
        var probe = Assert.IsType<ProbeScreen>(navigator.ActiveScreen);
        Assert.Same(configuredBeforeReady, probe);
        Assert.Equal(1, probe.Entered);
        // The old screen is hidden at once and gone at the end of the frame.
        Assert.False(main.Visible);
        _tree.Step(0.016);
        // The 16 ms step ends the frame, after which the old screen is no longer a valid instance.
        Assert.False(GodotObject.IsInstanceValid(main));
        Assert.Equal([probe], _host.GetChildren());

        // The detached screen's intents no longer reach the app; the shown one's do.
        probe.Ask(MainScreenIntentKind.ReturnToMain);
        // DetachActiveScreen calls Exit on the probe and clears ActiveScreen; the probe's later
        // ExitApplication request never reaches _intents.
        navigator.DetachActiveScreen();
        probe.Ask(MainScreenIntentKind.ExitApplication);
        Assert.Equal([MainScreenIntentKind.ReturnToMain], _intents.Select(intent => intent.Kind));
        Assert.Equal(1, probe.Exited);
        Assert.Null(navigator.ActiveScreen);
    }

    [Fact]
    public void FactoryRefusesScreensWithoutAScene()
    {
        // An empty entry map gives no screen a scene. Create throws, and the message from
        // ValidateAllConfigured names the ids with no scene, including Main and History in that
        // order.
        var factory = new MainScreenFactory(new Dictionary<MainScreenId, MainScreenFactory.Entry>());
        Assert.Throws<InvalidOperationException>(() => factory.Create(MainScreenId.Main));
        var error = Assert.Throws<InvalidOperationException>(factory.ValidateAllConfigured);
        Assert.Contains("Main, History", error.Message);
    }

    [Fact]
    public void StoryArrivalIndicatorLightsWhenAStoryIsAvailable()
    {
        var navigator = Navigator();
        navigator.Show(MainScreenId.Main);
        var indicator = navigator.ActiveScreen!.GetNode<StoryArrivalIndicator>("SurfaceShell/StoryArrivalIndicator");
        Assert.Equal(StoryArrivalIndicator.Blue, indicator.CurrentAssetKey);
        // The runtime is configured from the story catalog, a session holding one welcome video
        // and a progress store in the temp folder, all under PlayerTest pacing.
        var runtime = new StoryRuntimeManager();
        var session = new MainSessionState([new StorySignalDefinition(0, "welcome-video", "WELCOME", "WELCOME TRANSMISSION", StorySignalKind.Video, "video.system.welcome_intro")]);
        runtime.Configure(StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", StoryPacingMode.PlayerTest), session,
            OfflineTestStoryProgress.CreateStore(Path.Combine(_dir.Path, "progress.json")), StoryPacingMode.PlayerTest);
        // As MainFlowController refreshes the indicators when a story becomes available.
        runtime.StoryAvailable += _ => navigator.ActiveScreen!.ApplyStoryAvailability(runtime.HasPendingStory);
        runtime.MarkOpeningStarted();

        // After MarkOpeningStarted and SetGameplayActive(true), the handler has pushed a pending
        // story to the indicator.
        runtime.SetGameplayActive(true);

        Assert.True(indicator.HasPendingStory);
        // The lens turns from blue to the green breathing light.
        Assert.Equal(StoryArrivalIndicator.BlueOff, indicator.CurrentAssetKey);
        // 0.2 s later the green light is up.
        _tree.Advance(0.2);
        Assert.Equal(StoryArrivalIndicator.Green, indicator.CurrentAssetKey);

        // Taken out of its shell and put back, the lens shows its light again.
        var shell = indicator.GetParent();
        shell.RemoveChild(indicator);
        shell.AddChild(indicator);
        Assert.Equal(StoryArrivalIndicator.Green, indicator.CurrentAssetKey);
    }

    [Fact]
    public void AiUsageSummaryReachesTheIndicatorLayerOnTheScreen()
    {
        var navigator = Navigator();
        navigator.Show(MainScreenId.Main);
        var layer = navigator.ActiveScreen!.GetNode<AiUsageIndicatorLayer>("AiUsageIndicators");
        Label Slot(string name) => layer.GetNode<Label>(name);

        // As MainFlowController pushes the receiver's summary to the shown screen.
        navigator.ActiveScreen.ApplyAiUsageSummary(AiUsageReceiverSummary.Offline);
        Assert.Equal("--", Slot("Slot1Value").Text);
        // Three indicators are given; the first two fill Slot1 and Slot2 with their labels and
        // display texts.
        navigator.ActiveScreen.ApplyAiUsageSummary(new AiUsageReceiverSummary(
            new("LEFT", "72%", 72m, AiUsageIndicatorTone.Success, "Codex quota left."),
            new("TODAY", "1.2M", null, AiUsageIndicatorTone.Info, "Tokens today."),
            new("DATA", "LIVE", null, AiUsageIndicatorTone.Success, "Live data.")));

        Assert.Equal(["LEFT", "TODAY"], new[] { Slot("Slot1Label").Text, Slot("Slot2Label").Text });
        Assert.Equal(["72%", "1.2M"], new[] { Slot("Slot1Value").Text, Slot("Slot2Value").Text });
    }

    [Fact]
    public void OpeningVideoPlaysAndCompletes()
    {
        var (video, results) = Opening();
        var player = video.GetNode<VideoStreamPlayer>("VideoPlayer");
        var completed = 0;
        video.Completed += () => completed++;

        video.Enter();
        Assert.True(player.IsPlaying());
        Assert.IsAssignableFrom<VideoStream>(player.Stream);
        // Advancing the tree by the player's StandInLength runs the stream to its end, which fires
        // Completed once and records one "completed" result.
        _tree.Advance(VideoStreamPlayer.StandInLength);

        Assert.Equal(1, completed);
        Assert.Equal(["completed"], results);
        // A later Enter (a desktop return) does not replay a finished opening.
        video.Enter();
        Assert.False(player.IsPlaying());
    }

    [Fact]
    public void OpeningIsSkippedByBackAndNeverHoldsWithoutItsVideo()
    {
        var (video, results) = Opening();
        // Back before Enter records nothing; only after Enter does Back report "skipped".
        video.GetNode<Button>("SurfaceShell/BackButton").Click();
        Assert.Empty(results);
        video.Enter();
        video.GetNode<Button>("SurfaceShell/BackButton").Click();
        Assert.Equal(["skipped"], results);

        // With no content mounted, a second screen's Enter reports "unavailable" straight away.
        TestContent.MountNothing();
        var (missing, missingResults) = Opening("StartupVideoScreen2");
        missing.Enter();
        Assert.Equal(["unavailable"], missingResults);
    }

    private (StartupVideoScreen Video, List<string?> Results) Opening(string name = "StartupVideoScreen")
    {
        // Attached only if no navigator has attached the host yet.
        if (!_host.IsInsideTree()) _tree.Root.AddChild(_host);
        var video = _host.GetNode<StartupVideoScreen>(name);
        var results = new List<string?>();
        // Keeps only the Result values of opening_result events, and returns true for each action.
        video.Telemetry = new BetaTelemetry(action =>
        {
            if (action.Event == "opening_result") results.Add(action.Result);
            return true;
        });
        return (video, results);
    }

    /// <summary>
    /// Main keeps its real scene, while Settings loads the probe scene and instantiates it as
    /// ProbeScreen.
    /// </summary>
    private static MainScreenFactory WithProbe() => new(new Dictionary<MainScreenId, MainScreenFactory.Entry>
    {
        [MainScreenId.Main] = new("res://gameplay/screens/main/MainScreen.tscn", scene => scene.Instantiate<MainScreen>()),
        [MainScreenId.Settings] = new("res://tests/probe.tscn", scene => scene.Instantiate<ProbeScreen>()),
    });

    private sealed partial class ProbeScreen : MainScreenBase
    {
        /// <summary>
        /// Enter and Exit counters, read to check that each runs once.
        /// </summary>
        public int Entered;
        public int Exited;
        public override MainScreenId ScreenId => MainScreenId.Settings;
        public override void Enter() => Entered++;
        public override void Exit() => Exited++;
        /// <summary>
        /// Raises an intent through the base class, as a real screen's button would.
        /// </summary>
        public void Ask(MainScreenIntentKind kind) => RequestIntent(kind);
    }

    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
