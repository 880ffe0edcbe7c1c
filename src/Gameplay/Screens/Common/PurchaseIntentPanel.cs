/*
 * The panel builds all its children in _Ready: a dim backdrop, a question label, a result label
 * and four buttons. Configure fills in the question and the actions, and it uses those nodes, so
 * it must run after the panel has entered the tree. An answer goes to the session once and then
 * locks the yes and no buttons. A forced outcome only displays the stored answer. Closing, whether
 * by the Close button or ui_cancel, always dismisses the session before the caller's close action
 * runs.
 */
using System;
using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// The purchase-intent survey over the active screen: the export offer for one signal, or the next
/// chapter at the chapter's end. It asks and records the player's answer only; nothing is sold or
/// unlocked. An offer answered before shows that answer instead of asking again.
/// </summary>
public partial class PurchaseIntentPanel : Control
{
    /// <summary>
    /// These values go to the session and are compared in ShowAnswer; any value other than WouldBuy
    /// gets the neutral message.
    /// </summary>
    public const string WouldBuy = "would_buy";
    public const string NotInterested = "not_interested";
    private PurchaseIntentSession? _session;
    private BetaTelemetryRuntime? _beta;
    private Action? _close;
    private Action? _exitApplication;
    private Label _question = null!;
    private Label _result = null!;
    private Button _yes = null!;
    private Button _no = null!;
    private Button _closeButton = null!;
    private Button _exitButton = null!;

    public override void _Ready()
    {
        Size = new Vector2(2560, 1440);
        // Stop keeps clicks from reaching the screen underneath the panel.
        MouseFilter = MouseFilterEnum.Stop;
        // The backdrop is added first so it draws behind the other children, and it ignores the
        // mouse so the panel itself catches every click.
        AddChild(new ColorRect { Name = "Dim", Size = Size, Color = new Color(0, 0, 0, 0.72f), MouseFilter = MouseFilterEnum.Ignore });
        _question = AddLabel("Question", new Vector2(780, 520), 34);
        _result = AddLabel("Result", new Vector2(780, 760), 26);
        _yes = AddButton("WouldBuy", "YES, I WOULD BUY", new Vector2(780, 640), () => Answer(WouldBuy));
        _no = AddButton("NotInterested", "NOT NOW", new Vector2(1300, 640), () => Answer(NotInterested));
        // Until Configure runs, _close is null and this button does nothing.
        _closeButton = AddButton("Close", "CLOSE", new Vector2(780, 880), () => _close?.Invoke());
        _exitButton = AddButton("Exit", "EXIT RECEIVER", new Vector2(1300, 880), () =>
        {
            // The exit is recorded in telemetry before the application's exit action runs.
            _beta?.Events.Record("purchase_panel_exit");
            _exitApplication?.Invoke();
        });
    }

    public void Configure(PurchaseIntentSession session, BetaTelemetryRuntime beta, bool ending, string? forcedOutcome,
        StorySignalDefinition? asset, Action close, Action exitApplication)
    {
        _session = session;
        _beta = beta;
        // Wrapping close here means every way of closing the panel dismisses the session first.
        _close = () => { session.Dismiss(); close(); };
        _exitApplication = exitApplication;
        _question.Text = ending
            ? "CHAPTER 1 COMPLETE\n\nWOULD YOU PAY ¥420 FOR THE NEXT CHAPTER?"
            : $"EXPORT {asset?.Code}\n\nWOULD YOU PAY ¥100 TO EXPORT THIS SIGNAL?";
        _exitButton.Visible = ending;
        // With a stored answer, focus goes to Close; otherwise it goes to Yes so a keyboard or pad
        // can answer.
        if (forcedOutcome != null) ShowAnswer(forcedOutcome);
        else _yes.GrabFocus();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!@event.IsActionPressed("ui_cancel")) return;
        // Marking the event handled stops the same cancel from also reaching the screen beneath.
        GetViewport().SetInputAsHandled();
        _close?.Invoke();
    }

    private void Answer(string response)
    {
        _session?.Answer(response);
        ShowAnswer(response);
    }

    private void ShowAnswer(string response)
    {
        // Disabling both buttons lets the player answer only once per panel.
        _yes.Disabled = _no.Disabled = true;
        // For example, NotInterested shows "ANSWER RECORDED." followed by the beta notice.
        _result.Text = (response == WouldBuy ? "THANK YOU FOR YOUR INTEREST." : "ANSWER RECORDED.")
            + "\nPURCHASES ARE NOT AVAILABLE IN THIS BETA.";
        _closeButton.GrabFocus();
    }

    private Label AddLabel(string name, Vector2 position, int fontSize)
    {
        var label = new Label { Name = name, Position = position, Size = new Vector2(1000, 110), HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        AddChild(label);
        return label;
    }

    private Button AddButton(string name, string text, Vector2 position, Action pressed)
    {
        var button = new Button { Name = name, Text = text, Position = position, Size = new Vector2(480, 80), FocusMode = FocusModeEnum.All };
        button.Pressed += pressed;
        AddChild(button);
        return button;
    }
}
