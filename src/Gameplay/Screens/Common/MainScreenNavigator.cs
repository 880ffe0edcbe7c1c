using System;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Telemetry;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// Keeps one screen at a time in the full-screen host: a switch exits and frees the shown screen,
/// then creates, wires, adds and enters the new one.
/// </summary>
public sealed class MainScreenNavigator
{
    private readonly ScaledDesignScreenHost _host;
    private readonly MainScreenFactory _factory;
    private readonly Action<MainScreenIntent> _onIntent;
    private readonly IReceiverSfx _sfx;

    public MainScreenNavigator(ScaledDesignScreenHost host, MainScreenFactory factory, Action<MainScreenIntent> onIntent, IReceiverSfx sfx)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _onIntent = onIntent ?? throw new ArgumentNullException(nameof(onIntent));
        _sfx = sfx;
    }

    public BetaTelemetry Telemetry { get; set; } = BetaTelemetry.Disabled;

    public MainScreenBase? ActiveScreen { get; private set; }

    public event Action<MainScreenBase>? ScreenActivated;

    /// <summary>Shows the screen; asking for the one already shown leaves it as it is.</summary>
    public void Show(MainScreenId screenId)
    {
        if (ActiveScreen?.ScreenId == screenId)
        {
            return;
        }
        Activate(_factory.Create(screenId));
    }

    /// <summary>Shows a fresh instance, configured before it enters the tree (and so before its _Ready).</summary>
    public void ShowConfigured<T>(MainScreenId screenId, Action<T> configure) where T : MainScreenBase
    {
        ArgumentNullException.ThrowIfNull(configure);
        var screen = (T)_factory.Create(screenId);
        configure(screen);
        Activate(screen);
    }

    public void DetachActiveScreen()
    {
        var screen = ActiveScreen;
        if (screen is null)
        {
            return;
        }
        ActiveScreen = null;
        screen.Exit();
        screen.IntentHandler = null;
        // Hidden at once and freed at the end of the frame, as the screen's own input handler may
        // still be running (it marks the event handled after asking to leave).
        screen.Visible = false;
        screen.QueueFree();
    }

    private void Activate(MainScreenBase screen)
    {
        DetachActiveScreen();
        screen.Sfx = _sfx;
        screen.Telemetry = Telemetry;
        screen.IntentHandler = _onIntent;
        _host.AddChild(screen);
        ActiveScreen = screen;
        screen.Enter();
        ScreenActivated?.Invoke(screen);
    }
}
