using Godot;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Main;
using MisaDex.Gameplay.Widget;

namespace MisaDex.Tests.App;

/// <summary>The desktop jobs as the start program joins them: Link, the tray's menu and the Power button.</summary>
public sealed class DesktopWindowCoordinatorTests : IDisposable
{
    private readonly MainFlowTestHost _app = new();

    public void Dispose() => _app.Dispose();

    private PopupMenu Tray => _app.Main.GetNode<PopupMenu>("DesktopWindowCoordinator/StatusIndicator/Menu");
    private Window Widget => _app.Main.GetNode<EdgePanelWindow>("WidgetWindow");

    private void Tap(string shellButton, double seconds, Func<bool> done)
    {
        _app.Main.GetNode<Button>("ReceiverShell/" + shellButton).Click();
        _app.Wait(seconds);
        // The shell's action ends through the thread pool, then resumes on a frame.
        _app.Settle(done, TimeSpan.FromSeconds(10));
    }

    private string[] BetaLogLines() =>
        File.ReadAllLines(Directory.GetFiles(Path.Combine(_app.Dir.Path, "beta_logs", "test"), "*.jsonl").Single());

    [Fact]
    public void LinkSuspendsMainToTheWidgetAndTheTrayBringsMainBack()
    {
        _app.Launch();
        _app.Wait(31);
        Assert.False(Widget.Visible);

        Tap("LinkButton", 1, () => Widget.Visible);

        Assert.True(Widget.Visible);
        Assert.False(_app.Tree.Root.Visible);
        // The slots' shown labels and the lens's artwork lie inside the widget's window.
        bool Inside(Vector2 from, Vector2 to) => from.X >= 0 && from.Y >= 0 && to.X <= Widget.Size.X && to.Y <= Widget.Size.Y;
        Assert.All(Widget.GetNode("UsageLayer").GetChildren().OfType<Label>().Where(label => label.Visible),
            label => Assert.True(Inside(label.GlobalPosition, label.GetGlobalRect().End), label.Name));
        var lens = Widget.GetNode<StoryArrivalIndicator>("StoryArrivalIndicator");
        var half = Vector2.One * lens.SocketRadius * 768 / 220 / 2;
        Assert.True(Inside(lens.GlobalPosition + lens.LensCenter - half, lens.GlobalPosition + lens.LensCenter + half));
        Assert.Contains(BetaLogLines(), line => line.Contains("main_visibility") && line.Contains("hidden"));

        Tray.EmitSignal(PopupMenu.SignalName.IdPressed, 1L);

        Assert.True(_app.Tree.Root.Visible);
        Assert.False(Widget.Visible);
        _app.Screen<MainScreen>();
    }

    [Fact]
    public void ExitFromTheTrayOrThePowerButtonFinishesTheBetaLogAndQuits()
    {
        _app.Launch();
        _app.Wait(31);
        Tap("PowerButton", 1.5, () => _app.Tree.ExitCode != null);

        Assert.Equal(0, _app.Tree.ExitCode);
        Assert.Contains("session_end", BetaLogLines()[^1]);

        _app.Launch();
        Tray.EmitSignal(PopupMenu.SignalName.IdPressed, 2L);
        _app.Wait(0.1);
        Assert.Equal(0, _app.Tree.ExitCode);
    }

    [Fact]
    public void ACommandTheStateCannotTakeIsRejectedWithoutChangingIt()
    {
        _app.Launch();
        _app.Wait(31);
        // Hiding the widget to the tray needs the widget to be shown; Main stays as it is.
        Widget.EmitSignal(Window.SignalName.CloseRequested);

        Assert.True(_app.Tree.Root.Visible);
        Assert.False(Widget.Visible);
        _app.Screen<MainScreen>();
    }
}
