using System;
using System.Threading.Tasks;
using MisaDex.Gameplay.Receiver;
using MisaDex.Infrastructure.Platform;
using Godot;

namespace MisaDex.Gameplay.App;

/// <summary>
/// Child of MainFlowController that moves the app between its main window, the widget window
/// ("WidgetWindow") and the status indicator (tray): Main's navigation intents, the Power button
/// and the tray's actions become DesktopWindowCommands for one DesktopWindowStateMachine.
/// </summary>
public partial class DesktopWindowCoordinator : Node
{
    private MainFlowController _flow;
    private ReceiverShell _receiverShell;
    private Window _widgetWindow;
    private DesktopWindowStateMachine _machine;
    private IDesktopPlatform _platform;

    internal DesktopWindowState State => _machine?.State ?? DesktopWindowState.MainVisible;

    /// <summary>Tray icon; a blank placeholder when the scene sets none.</summary>
    [Export]
    public Texture2D StatusIndicatorIcon { get; set; }

    public override void _Ready()
    {
        _flow = GetParent<MainFlowController>();
        // The flow's own nodes are looked up once it is ready, as it is the one that requires them.
        _flow.Ready += Connect;
    }

    private void Connect()
    {
        _flow.Ready -= Connect;
        _receiverShell = _flow.GetNode<ReceiverShell>("ReceiverShell");
        _widgetWindow = _flow.GetNode<Window>("WidgetWindow");
        _platform = new DesktopPlatformBridge(this, GetWindow(), _widgetWindow);
        _machine = new DesktopWindowStateMachine(Apply);
        _flow.NavigationIntentRequested += HandleNavigationIntent;
        _receiverShell.ExitRequested += HandleExitRequested;
        // The app starts on Main; the widget window shows only after Link or the tray.
        _platform.TryHideWindow(DesktopWindowId.Widget);
        var icon = StatusIndicatorIcon ?? ImageTexture.CreateFromImage(Image.CreateEmpty(32, 32, false, Image.Format.Rgba8));
        if (_platform.TryConfigureStatusIndicator(icon, HandleStatusIndicatorAction) && _platform.TrySetStatusIndicatorVisible(true))
            // Without a tray nothing could bring a hidden widget back, so closing it hides it only here.
            _widgetWindow.CloseRequested += HandleWidgetCloseRequested;
        else
            GD.PushWarning("Desktop status indicator is unavailable; the widget can't be hidden to the tray.");
    }

    public override void _ExitTree()
    {
        if (_machine == null)
        {
            if (_flow != null) _flow.Ready -= Connect;
            return;
        }
        _flow.NavigationIntentRequested -= HandleNavigationIntent;
        _receiverShell.ExitRequested -= HandleExitRequested;
        _widgetWindow.CloseRequested -= HandleWidgetCloseRequested;
        _platform.ReleaseStatusIndicator();
    }

    private DesktopWindowCoordinationResult Request(DesktopWindowCommand command)
    {
        var result = _machine.Request(command);
        GD.Print($"Desktop window command {command}: {result}, state {_machine.State}");
        return result;
    }

    private void HandleNavigationIntent(int intent)
    {
        Request((MainNavigationIntent)intent == MainNavigationIntent.ReturnToWidget
            ? DesktopWindowCommand.ShowWidget
            : DesktopWindowCommand.Exit);
    }

    private void HandleStatusIndicatorAction(DesktopStatusIndicatorAction action)
    {
        Request(action switch
        {
            DesktopStatusIndicatorAction.ShowWidget => DesktopWindowCommand.ShowWidget,
            DesktopStatusIndicatorAction.OpenMain => DesktopWindowCommand.ShowMain,
            _ => DesktopWindowCommand.Exit,
        });
    }

    private void HandleExitRequested() => Request(DesktopWindowCommand.Exit);

    private void HandleWidgetCloseRequested() => Request(DesktopWindowCommand.HideWidgetToTray);

    /// <summary>
    /// The window that is to show is shown first, so a failure leaves everything as it was.
    /// </summary>
    private bool Apply(DesktopWindowState from, DesktopWindowState to)
    {
        switch (to)
        {
            case DesktopWindowState.WidgetVisible:
                if (!_platform.TryShowWindow(DesktopWindowId.Widget, focus: true)) return false;
                if (from == DesktopWindowState.MainVisible)
                {
                    _flow.SuspendForWidget();
                    _platform.TryHideWindow(DesktopWindowId.Main);
                }
                return true;
            case DesktopWindowState.MainVisible:
                if (!_platform.TryShowWindow(DesktopWindowId.Main, focus: true)) return false;
                _flow.EnterMainFromDesktop();
                _platform.TryHideWindow(DesktopWindowId.Widget);
                return true;
            case DesktopWindowState.TrayOnly:
                return _platform.TryHideWindow(DesktopWindowId.Widget);
            default:
                _ = ExitAsync();
                return true;
        }
    }

    /// <summary>The beta log is finished before the quit, whatever its outcome.</summary>
    private async Task ExitAsync()
    {
        try
        {
            await _flow.FinishBetaLogAsync();
        }
        catch (Exception exception)
        {
            GD.PushWarning("Beta log could not be finished before exit: " + exception.Message);
        }
        _platform.ReleaseStatusIndicator();
        if (!_platform.TryQuitApplication()) GD.PushError("Application quit was refused.");
    }
}
