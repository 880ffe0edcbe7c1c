namespace MisaDex.Gameplay.App;

/// <summary>
/// MainVisible is zero, the state of an unset value.
/// </summary>
public enum DesktopWindowState
{
    MainVisible,
    WidgetVisible,
    TrayOnly,
    Exiting,
}

public enum DesktopWindowCommand
{
    ShowMain,
    ShowWidget,
    HideWidgetToTray,
    Exit,
}

/// <summary>
/// Decides which window state a command leads to and changes state only after the apply step
/// reports success. A command the current state can't take is rejected, and one that arrives while
/// another is being applied is answered Busy; neither changes the state.
/// </summary>
public sealed class DesktopWindowStateMachine
{
    private readonly Func<DesktopWindowState, DesktopWindowState, bool> _apply;
    private bool _applying;

    /// <param name="apply">Carries out the move from the first state to the second; false leaves the state as it was.</param>
    public DesktopWindowStateMachine(Func<DesktopWindowState, DesktopWindowState, bool> apply)
    {
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
    }

    public DesktopWindowState State { get; private set; }

    public DesktopWindowCoordinationResult Request(DesktopWindowCommand command)
    {
        if (_applying) return DesktopWindowCoordinationResult.Busy;
        if (TargetOf(State, command) is not { } target) return DesktopWindowCoordinationResult.Rejected;
        if (target == State) return DesktopWindowCoordinationResult.NoChange;
        _applying = true;
        try
        {
            if (!_apply(State, target)) return DesktopWindowCoordinationResult.OperationFailed;
        }
        finally
        {
            _applying = false;
        }
        State = target;
        return DesktopWindowCoordinationResult.Applied;
    }

    /// <summary>
    /// Null when the state can't take the command: once Exiting only Exit is taken (as no change),
    /// and the widget can be hidden to the tray only from the widget or the tray.
    /// </summary>
    private static DesktopWindowState? TargetOf(DesktopWindowState state, DesktopWindowCommand command) => (state, command) switch
    {
        (DesktopWindowState.Exiting, DesktopWindowCommand.Exit) => DesktopWindowState.Exiting,
        (DesktopWindowState.Exiting, _) => null,
        (DesktopWindowState.MainVisible, DesktopWindowCommand.HideWidgetToTray) => null,
        (_, DesktopWindowCommand.ShowMain) => DesktopWindowState.MainVisible,
        (_, DesktopWindowCommand.ShowWidget) => DesktopWindowState.WidgetVisible,
        (_, DesktopWindowCommand.HideWidgetToTray) => DesktopWindowState.TrayOnly,
        (_, DesktopWindowCommand.Exit) => DesktopWindowState.Exiting,
        _ => null,
    };
}
