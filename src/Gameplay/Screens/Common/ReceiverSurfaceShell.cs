using System;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// The frame drawn around a screen: Back, Ring and Dock buttons and the story arrival lens. Back is
/// raised to the screen; Ring toggles the screen's ring menu where it has one; Dock asks for the
/// desktop widget.
/// </summary>
public partial class ReceiverSurfaceShell : Control
{
    private ShellActionButton _back = null!;
    private ShellActionButton _ring = null!;
    private ShellActionButton _dock = null!;
    private bool _ringEnabled = true;

    public event Action? BackRequested;

    private MainScreenBase? Screen
    {
        get
        {
            for (var node = GetParent(); node != null; node = node.GetParent())
                if (node is MainScreenBase screen) return screen;
            return null;
        }
    }

    public override void _Ready()
    {
        _back = GetNode<ShellActionButton>("BackButton");
        _ring = GetNode<ShellActionButton>("RingButton");
        _dock = GetNode<ShellActionButton>("DockButton");
        _back.Pressed += HandleBack;
        _ring.Pressed += HandleRing;
        _dock.Pressed += HandleDock;
        UpdateRingButton();
    }

    public override void _ExitTree()
    {
        if (_back is null) return;
        _back.Pressed -= HandleBack;
        _ring.Pressed -= HandleRing;
        _dock.Pressed -= HandleDock;
    }

    public void ApplyStoryAvailability(bool hasPending) =>
        GetNode<StoryArrivalIndicator>("StoryArrivalIndicator").SetPendingStory(hasPending);

    /// <summary>Ring stays off on screens without a ring menu; screens also turn it off while a dialog is open.</summary>
    public void SetRingEnabled(bool enabled)
    {
        _ringEnabled = enabled;
        UpdateRingButton();
    }

    /// <summary>
    /// Joins the shell's usable buttons into the screen's wrapped focus chain: last → Ring → Dock →
    /// first (Back is normally the screen's own last control).
    /// </summary>
    public void ExtendFocusChain(Control last, Control first)
    {
        ArgumentNullException.ThrowIfNull(last);
        ArgumentNullException.ThrowIfNull(first);
        var chain = new System.Collections.Generic.List<Control> { last };
        foreach (var button in new[] { _back, _ring, _dock })
            if (button != last && button != first && button.Visible && !button.Disabled)
                chain.Add(button);
        chain.Add(first);
        for (var index = 0; index < chain.Count - 1; index++)
        {
            chain[index].FocusNext = chain[index].GetPathTo(chain[index + 1]);
            chain[index + 1].FocusPrevious = chain[index + 1].GetPathTo(chain[index]);
        }
    }

    private void UpdateRingButton()
    {
        if (_ring is null) return;
        _ring.Disabled = !_ringEnabled || Screen?.SupportsRingMenu != true;
    }

    private void HandleBack() => BackRequested?.Invoke();

    private void HandleRing()
    {
        if (Screen is { SupportsRingMenu: true } screen) screen.ToggleRingMenu();
    }

    private void HandleDock() => Screen?.RequestIntent(MainScreenIntentKind.ShowEdgeWidget);
}
