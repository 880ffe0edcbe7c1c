using System;
using System.Collections.Generic;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// The guide panel over the Reason board: title, text, up to three buttons and frames around the
/// areas a step talks about. The help button stays visible while the guide is closed, to replay it.
/// Pointer input passes through everywhere except the panel and the buttons, so the board stays
/// usable during the Place and Link steps.
/// </summary>
public partial class ReasonTutorialOverlay : Control
{
    private static readonly Rect2 PanelBounds = new(900, 1196, 760, 214);
    private static readonly Rect2 HelpBounds = new(2180, 176, 64, 64);
    private readonly List<Panel> _highlights = new();
    private Panel? _panel;
    private Label _title = null!;
    private Label _body = null!;
    private Button _primary = null!;
    private Button _back = null!;
    private Button _skip = null!;
    private Button _help = null!;

    public event Action? NextRequested;
    public event Action? BackRequested;
    public event Action? SkipRequested;
    public event Action? HelpRequested;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EnsureBuilt();
    }

    /// <summary>Shows a step; a disabled primary button serves as the step's status line.</summary>
    public void Present(string title, string body, string primaryText, bool primaryEnabled, bool canGoBack, bool canSkip, params Rect2[] highlights)
    {
        EnsureBuilt();
        _title.Text = title;
        _body.Text = body;
        _primary.Text = primaryText;
        _primary.Disabled = !primaryEnabled;
        _back.Visible = canGoBack;
        _skip.Visible = canSkip;
        for (int index = 0; index < Math.Max(highlights.Length, _highlights.Count); index++)
        {
            if (index >= _highlights.Count)
            {
                Panel frame = new() { Name = $"Highlight{index + 1}", MouseFilter = MouseFilterEnum.Ignore };
                AddChild(frame);
                MoveChild(frame, 0);
                _highlights.Add(frame);
            }
            _highlights[index].Visible = index < highlights.Length;
            if (index < highlights.Length)
            {
                _highlights[index].Position = highlights[index].Position;
                _highlights[index].Size = highlights[index].Size;
            }
        }
        _panel!.Visible = true;
    }

    public void Close()
    {
        if (_panel is null) return;
        _panel.Visible = false;
        foreach (Panel frame in _highlights) frame.Visible = false;
    }

    /// <summary>The shown, enabled buttons in focus order, ending with help.</summary>
    public IEnumerable<Control> GetFocusableControls()
    {
        if (_panel is null) yield break;
        if (_panel.Visible)
        {
            foreach (Button button in new[] { _back, _skip, _primary })
                if (button.Visible && !button.Disabled) yield return button;
        }
        yield return _help;
    }

    private void EnsureBuilt()
    {
        if (_panel is not null) return;
        _panel = new Panel { Name = "Panel", Position = PanelBounds.Position, Size = PanelBounds.Size, Visible = false };
        AddChild(_panel);
        _title = AddLabel("Title", new Rect2(24, 16, 712, 36));
        _body = AddLabel("Body", new Rect2(24, 58, 712, 84));
        _body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _back = AddButton(_panel, "BackButton", "BACK", new Rect2(24, 154, 140, 44), () => BackRequested?.Invoke());
        _skip = AddButton(_panel, "SkipButton", "SKIP", new Rect2(180, 154, 140, 44), () => SkipRequested?.Invoke());
        _primary = AddButton(_panel, "PrimaryButton", "", new Rect2(456, 154, 280, 44), () => NextRequested?.Invoke());
        _help = AddButton(this, "HelpButton", "?", HelpBounds, () => HelpRequested?.Invoke());
    }

    private Label AddLabel(string name, Rect2 bounds)
    {
        Label label = new() { Name = name, Position = bounds.Position, Size = bounds.Size, MouseFilter = MouseFilterEnum.Ignore };
        _panel!.AddChild(label);
        return label;
    }

    private static Button AddButton(Control parent, string name, string text, Rect2 bounds, Action pressed)
    {
        Button button = new() { Name = name, Text = text, Position = bounds.Position, Size = bounds.Size, FocusMode = FocusModeEnum.All };
        button.Pressed += pressed;
        parent.AddChild(button);
        return button;
    }
}
