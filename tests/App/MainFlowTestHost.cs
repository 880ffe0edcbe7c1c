using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Start;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.App;

/// <summary>The main scene as the start program loads it, on a fresh user folder and the shipped content.</summary>
internal sealed class MainFlowTestHost : IDisposable
{
    private readonly string? _previousUserDir = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");
    public readonly TempDir Dir = new();
    public SceneTree Tree { get; private set; } = null!;
    public MainFlowController Main { get; private set; } = null!;
    public string ProgressPath => Path.Combine(Dir.Path, "progress", StoryProgressJsonStore.FileName);

    public MainFlowTestHost()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", Dir.Path);
        ProjectSettings.SetSetting("albenia/runtime_base_url", "");
        ProjectSettings.SetSetting("albenia/ai_usage_dir", Path.Combine(Dir.Path, "ai"));
        ProjectSettings.SetSetting("albenia/codex_credentials_file", Path.Combine(Dir.Path, "codex.json"));
        ProjectSettings.SetSetting("albenia/claude_command", Path.Combine(Dir.Path, "no-claude"));
        StandInScenes.Register();
    }

    /// <summary>Starts the program; a second call is the next launch on the same saved progress.</summary>
    public MainFlowController Launch()
    {
        if (Tree != null) { Main.Free(); Tree.Step(0.016); }
        // Awaited work resumes on the frames, as on the engine's main thread (set here: the test
        // runner sets its own context after the constructor).
        SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
        Tree = new SceneTree();
        Main = MainScene.Start(Tree, main => main.StoryProgressStore = new StoryProgressJsonStore(ProgressPath));
        Tree.Step(0.016);
        return Main;
    }

    public Node Host => Main.GetNode("FullScreenHost");
    public MainScreenBase? Active => Host.GetChildren().OfType<MainScreenBase>().SingleOrDefault(screen => !screen.IsQueuedForDeletion());

    public T Screen<T>() where T : MainScreenBase => Assert.IsType<T>(Active);

    /// <summary>Presses a button, then lets a frame pass, as the start program does after each command.</summary>
    public void Press(string path)
    {
        Host.GetNode<BaseButton>(path).Click();
        Tree.Step(0.016);
    }

    /// <summary>A left click at a window position, then a frame, as the start program's click.</summary>
    public void Click(Vector2 at)
    {
        Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        Tree.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
        Tree.Step(0.016);
    }

    public void Key(Key key)
    {
        Tree.PushInput(new InputEventKey { Keycode = key, Pressed = true });
        Tree.PushInput(new InputEventKey { Keycode = key, Pressed = false });
        Tree.Step(0.016);
    }

    public void Wait(double seconds) => Tree.Advance(seconds);

    /// <summary>
    /// Steps empty frames, with a moment of real time between them, until <paramref name="done"/>:
    /// work that ends through the thread pool resumes on a frame, as on the engine's main thread.
    /// </summary>
    public void Settle(Func<bool> done, TimeSpan limit)
    {
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); !done() && wait.Elapsed < limit;)
        {
            Thread.Sleep(1);
            Tree.Step(0);
        }
    }

    public void Dispose()
    {
        if (Tree != null && GodotObject.IsInstanceValid(Main)) Main.Free();
        SynchronizationContext.SetSynchronizationContext(null);
        Environment.SetEnvironmentVariable("GODOT_USER_DATA_DIR", _previousUserDir);
        Dir.Dispose();
    }
}
