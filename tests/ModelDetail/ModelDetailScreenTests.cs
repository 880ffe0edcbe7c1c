/*
 * Tests the model detail screen as the main flow shows it: through a MainScreenNavigator on a
 * scaled design host, with every intent recorded and optionally answered by the test. The tests
 * cover the ring menu's like, export survey and back actions, and a preview that sends nothing.
 * They also cover selecting, focusing and capturing a prop as a story card, and the tuning puzzle
 * that decrypts the model and retries a failed save. The last test runs the three-stage puzzle of
 * signal 27. Input is pushed into the tree at window positions derived from the viewer's input
 * surface and camera.
 */
using Godot;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Story;
using MisaDex.Start;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.ModelDetail;

public sealed class ModelDetailScreenTests
{
    /// <summary>
    /// Asset key of Signal04's first prop, used by the focus and capture checks.
    /// </summary>
    private const string Prop01 = "model.story.ch01.signal04.prop01";
    /// <summary>
    /// Signal04 has two props, so a card for the second can serve as an answer for a prop that is
    /// not focused.
    /// </summary>
    private static readonly StorySignalDefinition Signal04 = new(4, "story.ch01.signal04", "S04", "Room", StorySignalKind.Model,
        "model.story.ch01.signal04", modelPropAssetKeys: [Prop01, "model.story.ch01.signal04.prop02"]);
    private static readonly StorySignalDefinition Signal27 = new(27, "story.ch01.signal27", "S27", "Core", StorySignalKind.Model,
        "model.story.ch01.signal27", modelPropAssetKeys: ["model.story.ch01.signal27.prop01"]);
    private readonly SceneTree _tree = new();
    /// <summary>
    /// Every intent the screen sent, in order. _answer lets a test reply the way the main flow
    /// would, for example by applying the favorite state.
    /// </summary>
    private readonly List<MainScreenIntent> _intents = [];
    private Action<MainScreenIntent>? _answer;
    // The middle of the viewer's input surface, in the window.
    private Vector2 _centre;

    public ModelDetailScreenTests()
    {
        // Mounts the built-in content so the signals' model and prop keys resolve.
        TestContent.MountBuiltIn();
        // The screen's scene contents, as the start program hands them to the stand-in.
        StandInScenes.Register();
    }

    // Shown as MainFlowController shows a signal: the registry's factory, the host, the intent route,
    // and the export survey offered on signal screens.
    private ModelDetailScreen Show(StorySignalDefinition signal, VdeChaosSettings? chaos = null, bool persist = false, bool preview = false)
    {
        // The host is named FullScreenHost, sized to the design size, and placed under the tree
        // root.
        var host = new ScaledDesignScreenHost { Name = "FullScreenHost", Size = ScaledDesignScreenHost.DesignSize };
        _tree.Root.AddChild(host);
        var navigator = new MainScreenNavigator(host, new MainScreenSceneRegistry().CreateFactory(),
            intent => { _intents.Add(intent); _answer?.Invoke(intent); }, new SilentSfx());
        // Each activated screen is cast to SignalScreenBase and has the export survey turned on,
        // so the export button sends an intent.
        navigator.ScreenActivated += screen => ((SignalScreenBase)screen).ExportSurveyEnabled = true;
        navigator.ShowConfigured<ModelDetailScreen>(MainScreenId.ModelDetail, screen =>
        {
            // A preview is configured from a ModelSceneDefinition with no signal attached;
            // otherwise the screen gets the signal, marked not favorite.
            if (preview) screen.Configure(ModelSceneDefinition.FromStorySignal(signal));
            else screen.Configure(signal, isFavorite: false);
            // Chaos settings are applied only when given, and persist is passed along with them.
            if (chaos is not null) screen.ConfigureChaos(chaos, persist);
        });
        var shown = (ModelDetailScreen)navigator.ActiveScreen!;
        // Read once the screen is shown, from the input surface's global rect, so Drag starts at
        // its middle.
        _centre = shown.GetNode<Control>("ModelFrame/Viewer/InputSurface").GetGlobalRect().GetCenter();
        return shown;
    }

    /// <summary>
    /// No frame is stepped here; the checks that follow read the state straight after the pushes.
    /// </summary>
    private void Click(Vector2 at)
    {
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
    }

    /// <summary>Press, move by <paramref name="by"/>, hold a moment, release.</summary>
    private void Drag(Vector2 by)
    {
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = _centre });
        // A frame after the press lets it register before the pointer moves.
        _tree.Step(1.0 / 60);
        _tree.PushInput(new InputEventMouseMotion { Position = _centre + by, Relative = by });
        // The 0.3 s hold runs frames between the move and the release.
        _tree.Advance(0.3);
        _tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = _centre + by });
    }

    /// <summary>The drag that brings the tuner from where it is onto its target.</summary>
    private static Vector2 DragToTarget(VdeChaosController chaos) => (chaos.Tuner.Angles - chaos.Tuner.TargetAngles) / chaos.Tuner.Sensitivity;

    /// <summary>Where the prop shows in the window: its place in the viewport, over which the input surface lies.</summary>
    private static Vector2 PropOnScreen(StoryModelViewer viewer, string propNode)
    {
        // Finds the prop by node name anywhere under ContentRoot.
        var prop = viewer.GetNode<Node3D>("ViewportContainer/Viewport/ContentRoot").FindChild(propNode, true, false) as Node3D;
        // The window position is the input surface's origin plus the camera's projection of the
        // prop's bounds centre in world space.
        return viewer.GetNode<Control>("InputSurface").GlobalPosition + viewer.GetNode<Camera3D>("ViewportContainer/Viewport/Camera")
            .UnprojectPosition(prop!.GlobalTransform * StoryModelViewer.CalculateModelBounds(prop).GetCenter());
    }

    [Fact]
    public void AModelSignalOpensItsSceneAndItsRingMenuLikesItAndSendsTheExportSurvey()
    {
        var screen = Show(Signal04);
        var viewer = screen.GetNode<StoryModelViewer>("ModelFrame/Viewer");
        Assert.Equal(ModelInteractionState.Overview, viewer.InteractionState);
        // Signal04's scene has three root nodes, in this order.
        Assert.Equal(["Field", "Body", "Core"], viewer.GetNode("ViewportContainer/Viewport/ContentRoot").GetChildren().Select(node => (string)node.Name));

        screen.GetNode<Button>("SurfaceShell/RingButton").Click();
        var menu = screen.GetNode<ModelRingMenu>("RingMenu");
        Assert.Equal(ModelRingState.Ring, menu.State);
        // Answers the toggle by marking the screen favorite, so the Liked button shows as pressed.
        _answer = intent => screen.ApplyFavoriteState(true);
        menu.GetNode<Button>("LikedButton").Click();
        Assert.Equal((MainScreenIntentKind.ToggleFavorite, Signal04), (_intents[^1].Kind, _intents[^1].Signal));
        Assert.True(menu.GetNode<Button>("LikedButton").ButtonPressed);
        menu.GetNode<Button>("ExportButton").Click();
        Assert.Equal((MainScreenIntentKind.SurveyAssetExport, Signal04), (_intents[^1].Kind, _intents[^1].Signal));

        // Back closes the ring first, then leaves for Main.
        screen.GetNode<Button>("SurfaceShell/BackButton").Click();
        Assert.Equal(ModelRingState.Closed, menu.State);
        screen.GetNode<Button>("SurfaceShell/BackButton").Click();
        Assert.Equal(MainScreenIntentKind.ReturnToMain, _intents[^1].Kind);
    }

    [Fact]
    public void APreviewWithoutASignalNeitherLikesNorSurveys()
    {
        var screen = Show(Signal04, preview: true);
        // Opens the ring directly, since only the buttons' behavior is checked.
        screen.ToggleRingMenu();
        var menu = screen.GetNode<ModelRingMenu>("RingMenu");
        menu.GetNode<Button>("LikedButton").Click();
        menu.GetNode<Button>("ExportButton").Click();
        // Without a signal neither button sends an intent, and Liked stays unpressed.
        Assert.Empty(_intents);
        Assert.False(menu.GetNode<Button>("LikedButton").ButtonPressed);
        Assert.StartsWith("PREVIEW ONLY", screen.GetNode<Label>("FavoriteNotice").Text);
    }

    [Fact]
    public void AFocusedPropIsCapturedIntoTheStory()
    {
        var screen = Show(Signal04);
        var viewer = screen.GetNode<StoryModelViewer>("ModelFrame/Viewer");
        var snapshot = screen.GetNode<ModelSnapshotButton>("SnapshotButton");
        var prop = PropOnScreen(viewer, "prop01");
        // The first click selects the prop by node name and leaves the snapshot disabled. A second
        // click on it focuses it by asset key and enables the snapshot.
        Click(prop);
        Assert.Equal((ModelInteractionState.Selected, "prop01", true), (viewer.InteractionState, viewer.SelectedPropId, snapshot.Disabled));
        Click(prop);
        Assert.Equal((ModelInteractionState.Focused, Prop01, false), (viewer.InteractionState, viewer.FocusedPropAssetKey, snapshot.Disabled));

        // The answer shows the captured card as collected.
        _answer = intent => screen.ShowSnapshotResult(intent.Signal!);
        snapshot.Click();
        var card = _intents[^1].Signal!;
        Assert.Equal(MainScreenIntentKind.CaptureProp, _intents[^1].Kind);
        // The card's id is the one StoryPropCard.Create gives for this signal and prop, and it
        // keeps the prop key and source story id.
        Assert.Equal((StoryPropCard.Create(Signal04, Prop01).Id, Prop01, Signal04.Id), (card.Id, card.AssetKey, card.SourceStoryId));
        var preview = screen.GetNode<Control>("SnapshotPreview");
        Assert.True(preview.Visible && preview.GetNode<CanvasItem>("Collected").Visible && !preview.GetNode<Control>("Error").Visible);

        // A failed capture says why; an answer for a prop no longer focused is dropped.
        screen.ShowSnapshotResult(card, "COULD NOT SAVE");
        Assert.Equal("COULD NOT SAVE", preview.GetNode<Label>("Error/Message").Text);
        // The card for prop02 does not match the focused prop, so it is dropped and the error
        // panel stays.
        screen.ShowSnapshotResult(StoryPropCard.Create(Signal04, "model.story.ch01.signal04.prop02"));
        Assert.True(preview.GetNode<Control>("Error").Visible);

        // Back returns the viewer to its overview, which clears the preview and the capture.
        screen.GetNode<Button>("SurfaceShell/BackButton").Click();
        Assert.Equal((ModelInteractionState.Overview, false, true), (viewer.InteractionState, preview.Visible, snapshot.Disabled));
    }

    [Fact]
    public void TheTuningPuzzleScoresDragsAndWhenSolvedDecryptsTheModelRetryingAFailedSave()
    {
        // FourDClusters with persist set, so solving the puzzle sends a DecryptModel intent.
        var screen = Show(Signal04, new VdeChaosSettings { Effect = VdeEffectId.FourDClusters }, persist: true);
        var chaos = screen.GetNode<VdeChaosController>("VdeChaosController");
        var feedback = screen.GetNode<VdeTuningFeedback>("ModelFrame/VdeTuningFeedback");
        Assert.Equal((VdeChaosPhase.Chaos, true), (chaos.Phase, chaos.IsTuning));
        var start = chaos.AlignmentScore;

        // Half the way to the target raises the score above the start but under 0.95 and sends
        // nothing yet.
        Drag(DragToTarget(chaos) * 0.5f);
        Assert.InRange(chaos.AlignmentScore, start + 0.05f, 0.95f);
        // The signal bars are the score times five, truncated: a score of 0.62 shows 3 bars.
        Assert.Equal((int)(chaos.AlignmentScore * 5), feedback.SignalBars);
        Assert.Empty(_intents);

        var failures = 1;
        // failures counts down from 1, so the first save answer reports a failure and later
        // answers report success.
        _answer = intent => screen.ShowDecryptionSaveResult(failures-- > 0 ? "COULD NOT SAVE — PLEASE TRY AGAIN" : null);
        Drag(DragToTarget(chaos));
        // 2.5 s of frames is enough, with these settings, for the puzzle to finish after the drag
        // onto the target.
        _tree.Advance(2.5);
        Assert.True(chaos.PuzzleComplete);
        // The success cue plays exactly once.
        Assert.Equal(1, screen.GetNode<VdeTuningAudio>("VdeTuningAudio").SuccessCueCount);
        Assert.Equal((MainScreenIntentKind.DecryptModel, Signal04), (_intents[^1].Kind, _intents[^1].Signal));
        var panel = screen.GetNode<Control>("ModelFrame/DecryptionSaveError");
        Assert.True(panel.Visible);
        Assert.Equal("COULD NOT SAVE — PLEASE TRY AGAIN", panel.GetNode<Label>("Message").Text);
        // Unsaved, the model stays locked: a click picks nothing.
        var viewer = screen.GetNode<StoryModelViewer>("ModelFrame/Viewer");
        Click(PropOnScreen(viewer, "prop01"));
        Assert.Equal(ModelInteractionState.Overview, viewer.InteractionState);

        // Retry sends DecryptModel again; the null answer hides the panel and lets clicks pick
        // props.
        panel.GetNode<Button>("Retry").Click();
        Assert.Equal(2, _intents.Count(intent => intent.Kind == MainScreenIntentKind.DecryptModel));
        Assert.False(panel.Visible);
        Click(PropOnScreen(viewer, "prop01"));
        Assert.Equal(ModelInteractionState.Selected, viewer.InteractionState);
    }

    [Fact]
    public void Sig27GoesThroughItsThreeStagesAndGivesTheSceneBack()
    {
        // Signal27 with ContinuousCollapse runs the puzzle in three stages, one after another.
        var screen = Show(Signal27, new VdeChaosSettings { Effect = VdeEffectId.FourDClusters, ContinuousCollapse = true });
        var chaos = screen.GetNode<VdeChaosController>("VdeChaosController");
        var statuses = new List<string>();
        // Each stage change records the new status. The first stage starts without a change event,
        // so only two statuses are recorded.
        chaos.StageChanged += () => statuses.Add(chaos.StatusText);
        // Each stage starts in Chaos at its own index; one drag onto the target and 3 s of frames
        // complete it.
        for (var stage = 0; stage < 3; stage++)
        {
            Assert.Equal((stage, VdeChaosPhase.Chaos), (chaos.StageIndex, chaos.Phase));
            Drag(DragToTarget(chaos));
            _tree.Advance(3);
        }
        Assert.Equal(["SIG27 2/3 — ACQUIRING SIGNAL BODY", "SIG27 3/3 — ACQUIRING CORE"], statuses);
        // After the third stage, the screen is in Viewing with 3 stages complete.
        Assert.Equal((VdeChaosPhase.Viewing, 3, true), (chaos.Phase, chaos.CompletedStages, chaos.PuzzleComplete));
        var content = screen.GetNode<Node3D>("ModelFrame/Viewer/ViewportContainer/Viewport/ContentRoot");
        // Every mesh carries a StandardMaterial3D override, and every root node ends up visible.
        Assert.All(content.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>(), mesh =>
            Assert.IsType<StandardMaterial3D>(mesh.GetSurfaceOverrideMaterial(0)));
        Assert.All(content.GetChildren().Cast<Node3D>(), root => Assert.True(root.Visible));
    }

    /// <summary>
    /// Plays nothing, so the navigator runs without audio.
    /// </summary>
    private sealed class SilentSfx : IReceiverSfx
    {
        public void Play(ReceiverSfx cue) { }
    }
}
