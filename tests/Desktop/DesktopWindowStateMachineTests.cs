/*
 * Tests the desktop window state machine through an apply callback that records each transition.
 * The machine starts in MainVisible. Request returns Rejected for a command the current state
 * cannot take and NoChange for a command whose target is the current state. It returns Applied
 * only when the callback returns true.
 */
using MisaDex.Gameplay.App;

namespace MisaDex.Tests.Desktop;

public sealed class DesktopWindowStateMachineTests
{
    /// <summary>
    /// Each transition handed to the callback, in order. Rejected and no-change requests add
    /// nothing.
    /// </summary>
    private readonly List<(DesktopWindowState From, DesktopWindowState To)> _applied = [];

    /// <summary>
    /// The optional result decides what the callback returns; without it, every transition
    /// succeeds.
    /// </summary>
    private DesktopWindowStateMachine Machine(Func<bool>? result = null) =>
        new((from, to) => { _applied.Add((from, to)); return result?.Invoke() ?? true; });

    [Fact]
    public void CommandTheStateCannotTakeIsRejectedWithoutChangingIt()
    {
        var machine = Machine();
        Assert.Equal(DesktopWindowCoordinationResult.Rejected, machine.Request(DesktopWindowCommand.HideWidgetToTray));
        Assert.Equal(DesktopWindowCoordinationResult.NoChange, machine.Request(DesktopWindowCommand.ShowMain));
        Assert.Equal(DesktopWindowState.MainVisible, machine.State);
        Assert.Empty(_applied);

        // Exit is final: from Exiting, showing either window is rejected and a second Exit is
        // NoChange.
        Assert.Equal(DesktopWindowCoordinationResult.Applied, machine.Request(DesktopWindowCommand.Exit));
        Assert.Equal(DesktopWindowCoordinationResult.Rejected, machine.Request(DesktopWindowCommand.ShowMain));
        Assert.Equal(DesktopWindowCoordinationResult.Rejected, machine.Request(DesktopWindowCommand.ShowWidget));
        Assert.Equal(DesktopWindowCoordinationResult.NoChange, machine.Request(DesktopWindowCommand.Exit));
        Assert.Equal(DesktopWindowState.Exiting, machine.State);
        Assert.Equal([(DesktopWindowState.MainVisible, DesktopWindowState.Exiting)], _applied);
    }

    [Fact]
    public void WidgetGoesToTheTrayAndBackAndMainReturnsFromEither()
    {
        var machine = Machine();
        // ShowWidget from MainVisible is not checked here, but its transition is the first one
        // recorded below.
        machine.Request(DesktopWindowCommand.ShowWidget);
        Assert.Equal(DesktopWindowCoordinationResult.Applied, machine.Request(DesktopWindowCommand.HideWidgetToTray));
        Assert.Equal(DesktopWindowCoordinationResult.Applied, machine.Request(DesktopWindowCommand.ShowMain));
        Assert.Equal(
            [
                (DesktopWindowState.MainVisible, DesktopWindowState.WidgetVisible),
                (DesktopWindowState.WidgetVisible, DesktopWindowState.TrayOnly),
                (DesktopWindowState.TrayOnly, DesktopWindowState.MainVisible),
            ],
            _applied);
    }

    [Fact]
    public void FailedOrOverlappingCommandLeavesTheState()
    {
        var fail = true;
        // Declared before construction so the callback can call back into the same machine.
        DesktopWindowStateMachine machine = null!;
        var nested = new List<DesktopWindowCoordinationResult>();
        machine = new DesktopWindowStateMachine((_, _) =>
        {
            // A request made while a transition is being applied returns Busy. Both outer requests
            // run the callback, so two Busy results are recorded.
            nested.Add(machine.Request(DesktopWindowCommand.Exit));
            return !fail;
        });

        // The callback returns false, so the result is OperationFailed and the state stays
        // MainVisible. After the flag flips, the same command applies.
        Assert.Equal(DesktopWindowCoordinationResult.OperationFailed, machine.Request(DesktopWindowCommand.ShowWidget));
        Assert.Equal(DesktopWindowState.MainVisible, machine.State);
        fail = false;
        Assert.Equal(DesktopWindowCoordinationResult.Applied, machine.Request(DesktopWindowCommand.ShowWidget));
        Assert.Equal(DesktopWindowState.WidgetVisible, machine.State);
        Assert.Equal([DesktopWindowCoordinationResult.Busy, DesktopWindowCoordinationResult.Busy], nested);
    }
}
