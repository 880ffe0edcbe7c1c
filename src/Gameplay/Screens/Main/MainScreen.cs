using System;
using System.Collections.Generic;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Main.Motion;
using Godot;

namespace MisaDex.Gameplay.Screens.Main;

/// <summary>
/// The receiver's home page: five buttons (Buttons/SystemButton … Buttons/ReceiveButton), each
/// asking for its Open intent; the buttons' motion; the AI usage indicators (AiUsageIndicators);
/// the surface shell (no Back on Main).
/// </summary>
public partial class MainScreen : MainScreenBase
{
    private readonly List<MainScreenButton> _buttons = [];
    private readonly List<Action> _handlers = [];
    private MainScreenMotionController _motion = null!;
    private CanvasItem _reasoningMarker = null!;

    public override MainScreenId ScreenId => MainScreenId.Main;

    public IReadOnlyList<MainScreenButton> Buttons => _buttons;

    public bool IsReasoningRequired { get; private set; }

    public override void _Ready()
    {
        _motion = GetNode<MainScreenMotionController>("Motion");
        // Shown on the Reason button while a reasoning reward blocks the next story.
        _reasoningMarker = GetNode<Control>("Buttons/ReasonButton/ReasoningMarker");
        foreach (var action in Enum.GetValues<MainScreenAction>())
        {
            var button = GetNode<MainScreenButton>($"Buttons/{action}Button");
            var kind = IntentFor(action);
            Action handler = () => RequestIntent(kind);
            button.Activated += handler;
            _buttons.Add(button);
            _handlers.Add(handler);
        }
        _motion.Bind(Buttons);
        // The AI usage indicators are part of Main; ApplyAiUsageSummary finds them below the screen.
        GetNode<AiUsageIndicatorLayer>("AiUsageIndicators");
        GetNode<ReceiverSurfaceShell>("SurfaceShell").GetNode<Button>("BackButton").Visible = false;
        ApplyReasoningAvailability(IsReasoningRequired);
    }

    public override void _ExitTree()
    {
        for (var index = 0; index < _buttons.Count; index++)
            _buttons[index].Activated -= _handlers[index];
        _buttons.Clear();
        _handlers.Clear();
    }

    public override void Enter()
    {
        _motion.PlayEnter();
        Buttons[0].GrabFocus();
    }

    public override void Exit() => _motion.Cancel();

    public void ApplyReasoningAvailability(bool required)
    {
        IsReasoningRequired = required;
        if (_reasoningMarker != null) _reasoningMarker.Visible = required;
    }

    internal static MainScreenIntentKind IntentFor(MainScreenAction action) => action switch
    {
        MainScreenAction.System => MainScreenIntentKind.OpenSystem,
        MainScreenAction.Reason => MainScreenIntentKind.OpenReason,
        MainScreenAction.Likes => MainScreenIntentKind.OpenLikes,
        MainScreenAction.History => MainScreenIntentKind.OpenHistory,
        MainScreenAction.Receive => MainScreenIntentKind.OpenReceive,
        _ => throw new ArgumentOutOfRangeException(nameof(action)),
    };
}
