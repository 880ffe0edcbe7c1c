/*
 * Drives the whole app through MainFlowTestHost: Launch starts it, Wait advances time, Press, Key
 * and Click send input, and Screen<T> asserts the active screen. Assertions read
 * StoryRuntimeManager's state and the saved progress file, and a second Launch on the same host
 * sees what the first one saved. ReachMainAndReadFirstSignal and ReceiveImageSignal give the
 * common setup: past the opening, the first signal read, then the image signal open. The AI usage
 * test runs the usage service script and waits on the frames for its refresh to finish.
 */
using System.Diagnostics;
using System.Text.Json;
using Godot;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.History;
using MisaDex.Gameplay.Screens.ImageDetail;
using MisaDex.Gameplay.Screens.Likes;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Gameplay.Screens.Reason;
using MisaDex.Gameplay.Screens.Settings;
using MisaDex.Gameplay.Screens.TextDetail;
using MisaDex.Gameplay.Story;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Start;

namespace MisaDex.Tests.App;

public sealed class MainFlowControllerTests : IDisposable
{
    private readonly MainFlowTestHost _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>
    /// The node is looked up on each use, so after a relaunch it finds the new tree's StoryRuntime
    /// node.
    /// </summary>
    private StoryRuntimeManager Story => _app.Main.GetNode<StoryRuntimeManager>("StoryRuntime");

    /// <summary>Past the opening video (30 s on the stand-in), then the first signal is received and read.</summary>
    private void ReachMainAndReadFirstSignal()
    {
        _app.Wait(31);
        _app.Press("MainScreen/Buttons/ReceiveButton");
        _app.Screen<TextDetailScreen>();
        _app.Press("TextDetailScreen/SurfaceShell/BackButton");
        _app.Screen<MainScreen>();
    }

    private void ReceiveImageSignal()
    {
        // A further 121 s of app time passes before receiving again; the id check confirms that
        // the second signal is the image one.
        _app.Wait(121);
        _app.Press("MainScreen/Buttons/ReceiveButton");
        Assert.Equal("story.ch01.signal02", _app.Screen<ImageDetailScreen>().Signal.Id);
    }

    [Fact]
    public void FirstStartPlaysTheOpeningThenMainAndALaterStartGoesStraightToMain()
    {
        _app.Launch();
        // Right after the first launch, the opening video sits in the host and no screen is active
        // yet.
        Assert.IsType<StartupVideoScreen>(_app.Host.GetNode("StartupVideoScreen"));
        Assert.Null(_app.Active);

        _app.Wait(31);
        _app.Screen<MainScreen>();
        Assert.Null(_app.Host.GetNodeOrNull("StartupVideoScreen"));

        // The relaunch reads the saved progress, so it skips the opening and Main is active at
        // once.
        _app.Launch();
        _app.Screen<MainScreen>();
        Assert.Null(_app.Host.GetNodeOrNull("StartupVideoScreen"));
    }

    [Fact]
    public void MainOpensEachScreenAndBackReturns()
    {
        _app.Launch();
        _app.Wait(31);
        foreach (var (button, screen) in new (string, Type)[]
        {
            ("HistoryButton", typeof(HistoryScreen)), ("LikesButton", typeof(LikesScreen)),
            ("ReasonButton", typeof(ReasonScreen)), ("SystemButton", typeof(SettingsScreen)),
        })
        {
            _app.Press("MainScreen/Buttons/" + button);
            Assert.IsType(screen, _app.Active);
            // Escape acts as Back, returning each screen to Main before the next button is
            // pressed.
            _app.Key(Key.Escape);
            _app.Screen<MainScreen>();
        }
    }

    [Fact]
    public void AvailableStoryLightsTheIndicatorsAndIsReceivedFromMain()
    {
        _app.Launch();
        _app.Wait(31);
        var indicator = _app.Host.GetNode<StoryArrivalIndicator>("MainScreen/SurfaceShell/StoryArrivalIndicator");
        var widget = _app.Main.GetNode<StoryArrivalIndicator>("WidgetWindow/StoryArrivalIndicator");
        // Both the Main screen's indicator and the widget window's indicator show the pending
        // story. Receiving it clears the widget's indicator and saves the signal as received.
        Assert.True(indicator.HasPendingStory);
        Assert.True(widget.HasPendingStory);

        _app.Press("MainScreen/Buttons/ReceiveButton");

        Assert.Equal("story.ch01.signal01", _app.Screen<TextDetailScreen>().Signal.Id);
        Assert.False(widget.HasPendingStory);
        Assert.Contains(Story.SavedReceivedStories, signal => signal.Id == "story.ch01.signal01");
    }

    [Fact]
    public void SignalOpensFromHistoryAndLikesAndBackReturnsThere()
    {
        _app.Launch();
        ReachMainAndReadFirstSignal();
        ReceiveImageSignal();
        // Liking saves the signal as a favourite, which is why the Likes screen lists it as well
        // as History.
        _app.Press("ImageDetailScreen/LikedButton");
        Assert.Contains(Story.GetFavoriteStories(), signal => signal.Id == "story.ch01.signal02");
        _app.Key(Key.Escape);

        foreach (var (button, from) in new (string, Type)[] { ("HistoryButton", typeof(HistoryScreen)), ("LikesButton", typeof(LikesScreen)) })
        {
            _app.Screen<MainScreen>();
            _app.Press("MainScreen/Buttons/" + button);
            var card = _app.Active!.GetNode("Cards").GetChildren().OfType<SignalPreviewCardButton>().Single(card => card.Visible);
            // Two clicks in a row at one place are a double-click, which opens the card.
            _app.Click(card.GetGlobalRect().GetCenter());
            _app.Click(card.GetGlobalRect().GetCenter());
            Assert.Equal("story.ch01.signal02", _app.Screen<ImageDetailScreen>().Signal.Id);

            _app.Key(Key.Escape);
            // Back from the signal returns to the screen it was opened from.
            Assert.IsType(from, _app.Active);
            // The way back is used once: Back on that screen goes to Main.
            _app.Key(Key.Escape);
        }
        _app.Screen<MainScreen>();
    }

    [Fact]
    public void ExportSurveyRecordsTheAnswerAndClosesBackToTheSignal()
    {
        _app.Launch();
        ReachMainAndReadFirstSignal();
        ReceiveImageSignal();
        // Ring, then Export, opens the survey panel over the image screen.
        _app.Press("ImageDetailScreen/SurfaceShell/RingButton");
        _app.Press("ImageDetailScreen/ExportButton");

        var panel = _app.Host.GetNode<PurchaseIntentPanel>("PurchaseIntentPanel");
        // The screen under the panel is disabled while the panel is open, and the offer's response
        // starts as "pending".
        Assert.Equal(Node.ProcessModeEnum.Disabled, _app.Active!.ProcessMode);
        Assert.Equal("pending", Story.GetPurchaseIntentResponse("current_asset_export_cny100_v1"));
        panel.GetNode<Button>("WouldBuy").Click();
        panel.GetNode<Button>("Close").Click();
        // One 16 ms frame step lets the closed panel be freed before IsInstanceValid is checked.
        _app.Tree.Step(0.016);

        Assert.False(GodotObject.IsInstanceValid(panel));
        Assert.Equal(Node.ProcessModeEnum.Inherit, _app.Screen<ImageDetailScreen>().ProcessMode);
        // Reads the progress file directly, so the answer is shown to be on disk and not only in
        // memory.
        Assert.Equal(PurchaseIntentPanel.WouldBuy,
            new StoryProgressJsonStore(_app.ProgressPath).LoadOrCreate().PurchaseIntentResponses["current_asset_export_cny100_v1"]);
    }

    [Fact]
    public void QuitFreesTheTreeSoTheProgressIsSavedAnOpenOfferDismissedAndTheSessionEnded()
    {
        _app.Launch();
        ReachMainAndReadFirstSignal();
        ReceiveImageSignal();
        _app.Press("ImageDetailScreen/SurfaceShell/RingButton");
        _app.Press("ImageDetailScreen/ExportButton");
        _app.Key(Key.Escape);
        // Escape leaves the export offer unanswered. The remaining time is taken after 10 s more,
        // so the value saved at quit can be compared with it.
        _app.Wait(10);
        var remaining = Story.RemainingEffectiveSeconds;
        // The export survey closed unanswered, and the chapter-end panel opens on the way back to Main.
        Story.RegisterReceivedStory(Story.ConfiguredStories.Single(signal => signal.Id == PurchaseIntentSession.EndingSignalId));
        _app.Press("ImageDetailScreen/SurfaceShell/BackButton");
        // Back from the image screen opens the chapter-end panel, so two offers are open at quit.
        Assert.NotNull(_app.Host.GetNodeOrNull<PurchaseIntentPanel>("PurchaseIntentPanel"));

        // Feeding "quit" to StandInHost frees the tree; saving the progress and dismissing the
        // offers have to happen during that teardown.
        new StandInHost(_app.Tree, TextWriter.Null).Run(new StringReader("quit"));

        Assert.False(GodotObject.IsInstanceValid(_app.Main));
        var saved = new StoryProgressJsonStore(_app.ProgressPath).LoadOrCreate();
        Assert.Equal(remaining, saved.RemainingEffectiveSeconds, 0.1);
        Assert.Equal(PurchaseIntentSession.Dismissed, saved.PurchaseIntentResponses["current_asset_export_cny100_v1"]);
        Assert.Equal(PurchaseIntentSession.Dismissed, saved.PurchaseIntentResponses["next_chapter_cny420_v1"]);
        var log = File.ReadLines(Directory.GetFiles(Path.Combine(_app.Dir.Path, "beta_logs", "test")).Single()).ToList();
        // The two dismissed answers are the unanswered export offer and the open chapter-end
        // offer.
        Assert.Equal(2, log.Count(line => line.Contains("purchase_intent_answer") && line.Contains(PurchaseIntentSession.Dismissed)));
        Assert.Contains("session_end", log.Last());
    }

    [Fact]
    public void ChapterEndShowsTheEndingPanelOnMainAndKeepsItsAnswer()
    {
        _app.Launch();
        ReachMainAndReadFirstSignal();
        var ending = Story.ConfiguredStories.Single(signal => signal.Id == PurchaseIntentSession.EndingSignalId);
        // With the ending registered, the next launch opens the chapter-end panel over Main.
        Story.RegisterReceivedStory(ending);

        _app.Launch();
        _app.Screen<MainScreen>();
        var panel = _app.Host.GetNode<PurchaseIntentPanel>("PurchaseIntentPanel");
        Assert.True(panel.GetNode<Button>("Exit").Visible);
        // The NotInterested answer is saved and read back by the next Launch.
        panel.GetNode<Button>("NotInterested").Click();

        _app.Launch();
        panel = _app.Host.GetNode<PurchaseIntentPanel>("PurchaseIntentPanel");
        // An answered offer shows its answer instead of asking again.
        Assert.True(panel.GetNode<Button>("WouldBuy").Disabled);
        Assert.Equal(PurchaseIntentPanel.NotInterested, Story.GetPurchaseIntentResponse("next_chapter_cny420_v1"));
    }

    [Fact]
    public void TheReceiverAndTheWidgetShowTheAiUsageSummary()
    {
        var now = DateTimeOffset.UtcNow;
        // One account with a 100-unit primary window and one 40-unit event 5 minutes ago: 40 of
        // 100 used leaves 60%, the value that both labels must show.
        File.WriteAllText(Path.Combine(_app.Dir.Path, "ledger.json"), JsonSerializer.Serialize(new
        {
            codex = new
            {
                accounts = new[] { new { token = "token-1", account_id = "acct-1", plan_type = "pro", credits = 10,
                    windows = new Dictionary<string, object> { ["primary_window"] = new { seconds = 18000, capacity = 100 } } } },
                events = new[] { new { account_id = "acct-1", at = now.AddMinutes(-5).ToString("O"), units = 40, credits = 1 } },
            },
        }));
        // These credentials match the ledger's token and account and carry no expiry.
        File.WriteAllText(Path.Combine(_app.Dir.Path, "codex.json"), JsonSerializer.Serialize(new { tokens = new { access_token = "token-1", account_id = "acct-1" } }));
        using var service = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { ProjectSettings.GlobalizePath("res://stubs/ai-usage/codex_usage_service.py"), "--ledger", Path.Combine(_app.Dir.Path, "ledger.json"), "--port", "0" },
            RedirectStandardOutput = true,
        })!;
        try
        {
            // The URL is set before Launch, so the controller that the launch creates uses this
            // service.
            ProjectSettings.SetSetting("albenia/codex_usage_url", service.StandardOutput.ReadLine()!);
            _app.Launch();
            _app.Wait(31);

            // RefreshAsync is called directly rather than waiting for a scheduled refresh.
            var refresh = _app.Main.GetNode<AiUsageReceiverController>("AiUsageReceiver").RefreshAsync();
            // The refresh resumes on the frames, as on the engine's main thread.
            _app.Settle(() => refresh.IsCompleted, TimeSpan.FromSeconds(20));

            Assert.Equal("60%", _app.Host.GetNode<Label>("MainScreen/AiUsageIndicators/Slot1Value").Text);
            Assert.Equal("60%", _app.Main.GetNode<Label>("WidgetWindow/UsageLayer/Slot1Value").Text);
        }
        finally
        {
            // Killing the service and clearing the URL keeps later tests, which share the
            // process-wide project settings, from reaching a dead service.
            service.Kill();
            ProjectSettings.SetSetting("albenia/codex_usage_url", "");
        }
    }
}
