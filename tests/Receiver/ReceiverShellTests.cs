/*
 * Builds the receiver shell in a bare scene tree and presses its hardware buttons. The tests check
 * music mode and track changes, the status lamp and LCD views for each hardware mode, the timed
 * link and power actions with their events, and sound cues played through the sfx manager. Link
 * and power actions finish on timers in tree time, and the link event is raised only after an
 * await resumes. Because of that, the tests install Godot's synchronization context and pump
 * frames until the event arrives, and the context found at construction is put back on dispose.
 */
using Godot;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Receiver;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Receiver;

public sealed class ReceiverShellTests : IDisposable
{
    private readonly SynchronizationContext? _previousContext = SynchronizationContext.Current;
    private readonly SceneTree _tree = new();

    public ReceiverShellTests() => TestContent.MountBuiltIn();

    public void Dispose() => SynchronizationContext.SetSynchronizationContext(_previousContext);

    // An action's end resumes its await through the thread pool, then on the main thread at a frame.
    private void SettleAwaits(Func<bool> resumed)
    {
        // Polls for up to ten seconds. Each pass sleeps 1 ms so thread-pool work can post its
        // continuation, then steps a zero-length frame so posted continuations run on this thread.
        // At the timeout it returns without failing, and the caller's assertion reports the
        // problem.
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); !resumed() && wait.Elapsed < TimeSpan.FromSeconds(10);)
        {
            Thread.Sleep(1);
            _tree.Step(0);
        }
    }

    private ReceiverShell AddShell()
    {
        // The hardware actions await on the main thread, as in the engine (set here: the test runner
        // sets its own context after the constructor).
        SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
        var shell = new ReceiverShell { Name = "ReceiverShell" };
        _tree.Root.AddChild(shell);
        return shell;
    }

    [Fact]
    public void ModeSwitchesTheMusicAndTrackPlaysTheNextTrack()
    {
        var shell = AddShell();
        var music = shell.GetNode<ReceiverMusicController>("MusicController");
        // The controller's first child is the player whose stream and playing state the test
        // watches.
        var player = music.GetChild<AudioStreamPlayer>(0);
        var modeKnob = shell.GetNode<TextureRect>("ModeKnob");
        var trackKnob = shell.GetNode<TextureRect>("TrackKnob");
        var leftTexture = modeKnob.Texture;
        Assert.False(shell.GetNode<Label>("Status").Visible);
        Assert.False(player.Playing);

        shell.GetNode<Button>("ModeButton").Click();
        Assert.True(music.IsEnabled);
        Assert.True(player.Playing);
        // The mode knob's texture changes with the mode, and it returns to the very same object
        // when the mode is switched back.
        Assert.NotSame(leftTexture, modeKnob.Texture);

        var firstTrack = player.Stream;
        shell.GetNode<Button>("TrackButton").Click();
        Assert.Equal(1, music.TrackIndex);
        // Track 1 turns the knob to 15°, and track 0 sits at -15°.
        Assert.Equal(15f, trackKnob.RotationDegrees, 3);
        Assert.NotSame(firstTrack, player.Stream);
        Assert.True(player.Playing);
        // Six tracks wrap round to the first, knob back at -15°.
        for (var press = 0; press < 5; press++) shell.GetNode<Button>("TrackButton").Click();
        Assert.Equal(0, music.TrackIndex);
        Assert.Equal(-15f, trackKnob.RotationDegrees, 3);

        shell.GetNode<Button>("ModeButton").Click();
        Assert.False(music.IsEnabled);
        Assert.False(player.Playing);
        Assert.Same(leftTexture, modeKnob.Texture);
    }

    [Fact]
    public void StatusLightAndLcdFollowTheModeAndLinkAndPowerRaiseTheirEvents()
    {
        var shell = AddShell();
        var layer = shell.GetNode<ReceiverHardwareStatusLayer>("HardwareStatusLayer");
        bool Shown(string view) => layer.GetNode<TextureRect>(view).Visible;

        // Each mode shows its own lamp and LCD views and hides the others.
        shell.SetHardwareMode(ReceiverHardwareMode.Incoming);
        Assert.Equal(ReceiverHardwareMode.Incoming, layer.Mode);
        Assert.True(Shown("MessageCore") && Shown("StandbyLcd"));
        Assert.False(Shown("MessageOff") || Shown("LcdOff"));
        shell.SetHardwareMode(ReceiverHardwareMode.Model);
        Assert.True(Shown("ModelLcd"));
        Assert.False(Shown("MessageCore") || Shown("StandbyLcd"));
        // The projector arm deploys over 55 frames (2.75 s), then loops its active frames.
        _tree.Advance(3.0);
        Assert.True(Shown("ProjectorActiveAssembly"));
        shell.SetHardwareMode(ReceiverHardwareMode.Default);
        Assert.True(Shown("LcdOff") && Shown("MessageOff"));

        var link = 0;
        var exit = 0;
        shell.LinkRequested += () => link++;
        shell.ExitRequested += () => exit++;
        shell.GetNode<Button>("LinkButton").Click();
        // Every hardware button waits while an action plays.
        Assert.True(shell.GetNode<Button>("PowerButton").Disabled);
        _tree.Advance(0.7);
        // No event has arrived at 0.7 s. The action ends between 0.7 and 0.9 s, and the event
        // follows once its await resumes on this thread.
        Assert.Equal(0, link);
        _tree.Advance(0.2);
        SettleAwaits(() => link == 1);
        Assert.Equal(1, link);
        Assert.False(shell.GetNode<Button>("PowerButton").Disabled);

        shell.GetNode<Button>("PowerButton").Click();
        _tree.Advance(1.4);
        // The power action ends between 1.4 and 1.5 s, and its exit event is seen without pumping
        // awaits.
        Assert.Equal(0, exit);
        _tree.Advance(0.1);
        Assert.Equal(1, exit);
        Assert.False(shell.GetNode<Button>("LinkButton").Disabled);
    }

    [Fact]
    public void SoundCuesPlayThroughTheSfxManagerAndAMissingCueIsSkipped()
    {
        var sfx = new ReceiverSfxManager { Name = "ReceiverSfx" };
        _tree.Root.AddChild(sfx);
        var host = new ScaledDesignScreenHost { Name = "FullScreenHost" };
        _tree.Root.AddChild(host);
        // The navigator gets the real sfx manager and discards every intent.
        var navigator = new MainScreenNavigator(host, new MainScreenSceneRegistry().CreateFactory(), _ => { }, sfx);
        navigator.Show(MainScreenId.Main);

        // A screen plays its cues through the sfx it was handed.
        navigator.ActiveScreen!.Sfx!.Play(ReceiverSfx.UiClick);
        sfx.Play(ReceiverSfx.MessageNotification);
        // Each cue plays through a child of the manager named after the cue with a Player suffix.
        var click = sfx.GetNode<AudioStreamPlayer>("UiClickPlayer");
        var message = sfx.GetNode<AudioStreamPlayer>("MessageNotificationPlayer");
        Assert.True(click.Playing && message.Playing);
        Assert.IsType<AudioStreamMP3>(message.Stream);

        // With no content mounted, a cue that has never played cannot load; it is skipped without
        // error and no player node is made.
        TestContent.MountNothing();
        sfx.Play(ReceiverSfx.PaperAcquire);
        Assert.Null(sfx.GetNodeOrNull("PaperAcquirePlayer"));
        // A cue that played once keeps its stream.
        sfx.Play(ReceiverSfx.UiClick);
        Assert.True(click.Playing);
    }
}
