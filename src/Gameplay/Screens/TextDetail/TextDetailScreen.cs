/*
 * Shows a stored text signal as a letter on paper. _Ready reads the signal bound by Configure,
 * splits its caption into an opening line and a body, loads the paper texture (or a plain panel if
 * loading fails), and wires input, back and resize handlers. Enter resets the scroll and either
 * plays the letter reveal once or cancels it. Input is handled in three places: _Input lets Space
 * or a left click inside the reading area skip a running reveal, the scroll's GuiInput scrolls
 * while it has focus, and _UnhandledKeyInput keeps Escape and page keys working when it does not.
 * Font sizes are recomputed from the on-screen scale whenever the viewport size or this node's
 * transform changes.
 */
using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.TextDetail.Motion;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.TextDetail;

/// <summary>Catalog-driven reading presentation for a stored text signal.</summary>
public partial class TextDetailScreen : SignalScreenBase
{
    public const string PaperAssetKey = "ui.shared.field_note.paper.blank";
    public static readonly Vector2 DesignSize = new(2560f, 1440f);
    public static readonly Rect2 GlassBounds = new(260f, 160f, 2005f, 1065f);
    public static readonly Rect2 PaperBounds = new(480f, 210f, 1560f, 980f);

    private Control _paper = null!;
    private ScrollContainer _scroll = null!;
    private Label _signalCode = null!;
    private Label _opening = null!;
    private Label _body = null!;
    private ReceiverSurfaceShell _surfaceShell = null!;
    private TextLetterMotionController _motion = null!;
    private Viewport? _viewport;
    private bool _revealOnEnter;
    private bool _active;
    private bool _reducedMotion;

    public override MainScreenId ScreenId => MainScreenId.TextDetail;
    public bool ReducedMotion
    {
        get => _reducedMotion;
        set
        {
            // The value is stored even before _Ready, when the controller is still null; _Ready
            // then copies it onto the controller.
            _reducedMotion = value;
            if (_motion is not null) _motion.ReducedMotion = value;
        }
    }

    internal bool IsRevealing => _motion?.IsRevealing ?? false;

    /// <summary>Binds the read-copy owned by the retained signal history.</summary>
    public void Configure(StorySignalDefinition signal, bool revealOnEnter = false)
    {
        ArgumentNullException.ThrowIfNull(signal);
        // The caption must hold text because _Ready splits it into the opening line and body.
        ArgumentException.ThrowIfNullOrWhiteSpace(signal.Caption);
        ConfigureSignal(signal, isFavorite: false, StorySignalKind.Text);
        // This is a one-shot flag: the first Enter after Configure clears it.
        _revealOnEnter = revealOnEnter;
    }

    public override void _Ready()
    {
        StorySignalDefinition signal = RequireConfiguredSignal();
        _paper = this.FindRequiredDescendant<Control>("LetterPaper");
        _scroll = this.FindRequiredDescendant<ScrollContainer>("ReadingScroll");
        _signalCode = this.FindRequiredDescendant<Label>("SignalCode");
        _opening = this.FindRequiredDescendant<Label>("OpeningLine");
        _body = this.FindRequiredDescendant<Label>("LetterBody");
        _surfaceShell = this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
        _motion = this.FindRequiredDescendant<TextLetterMotionController>("LetterMotion");
        _motion.ReducedMotion = ReducedMotion;

        _signalCode.Text = $"{signal.Code} / FIRST CONTACT";
        // Only the first blank line splits. For "Hello\n\nWorld" the separator is 5, the opening
        // is "Hello" and the body starts at index 7, "World". With no blank line the whole caption
        // is the opening and the body is empty.
        int separator = signal.Caption.IndexOf("\n\n", StringComparison.Ordinal);
        _opening.Text = separator < 0 ? signal.Caption : signal.Caption[..separator];
        _body.Text = separator < 0 ? string.Empty : signal.Caption[(separator + 2)..];

        LoadPaper();
        _scroll.GuiInput += HandleReadingInput;
        _surfaceShell.BackRequested += RequestReturnToMain;
        // Only the letter is the vertical reading surface. Do not let the hidden thumb
        // steal up/down from it.
        _scroll.GetVScrollBar().FocusMode = Control.FocusModeEnum.None;
        ConfigureFocusOrder();

        _viewport = GetViewport();
        _viewport.SizeChanged += UpdateReadableFonts;
        // Without this, _Notification would never receive NotificationTransformChanged, and moving
        // or scaling the screen would leave fonts at stale sizes.
        SetNotifyTransform(true);
        UpdateReadableFonts();
    }

    public override void _Notification(int what)
    {
        base._Notification(what);
        // The notification can arrive before _Ready has assigned the labels, so the null check
        // skips it until then.
        if (what == NotificationTransformChanged && _body is not null) UpdateReadableFonts();
    }

    public override void Enter()
    {
        _active = true;
        // Each entry starts reading from the top, even if an earlier visit left the letter
        // scrolled.
        _scroll.ScrollVertical = 0;
        if (_revealOnEnter)
        {
            // The flag is cleared before playing, so later entries show the letter without a
            // reveal.
            _revealOnEnter = false;
            _motion.Play(_paper, _opening, _body);
        }
        else
        {
            _motion.Cancel();
        }
        _scroll.GrabFocus();
    }

    public override void Exit()
    {
        _active = false;
        _motion?.Cancel();
    }

    public override void _Input(InputEvent inputEvent)
    {
        if (!_active) return;
        // Only a fresh Space press skips, and only while revealing. Marking it handled keeps it
        // from reaching the focused control.
        if (inputEvent is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Space } && IsRevealing)
        {
            _motion.Cancel();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Clicks on rendered letters arrive when the whole screen is targeted;
        // the scroll container's own GuiInput does not receive for empty paper.
        if (inputEvent is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } ||
            !IsRevealing) return;
        // The click's viewport position is mapped into the scroll container's local space, then
        // tested against its own size rectangle.
        Vector2 point = _scroll.GetGlobalTransformWithCanvas().AffineInverse() * ((InputEventMouse)inputEvent).Position;
        if (!new Rect2(Vector2.Zero, _scroll.Size).HasPoint(point)) return;
        _motion.Cancel();
        _scroll.GrabFocus();
        GetViewport().SetInputAsHandled();
    }

    public override void _UnhandledKeyInput(InputEvent inputEvent)
    {
        if (!_active || inputEvent is not InputEventKey { Pressed: true } key) return;
        // Unhandled passes the event first to the focused scroll container. If that
        // container failed to keep focus, preserve the required Escape return path;
        // if it did take focus, its handler has already consumed reading navigation.
        if (key.Keycode == Key.Escape && !key.Echo)
        {
            RequestReturnToMain();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Arrow keys are not taken here. Only page, Home and End scroll as a fallback, and the
        // event is consumed only when ScrollForKey moved the view.
        if (key.Keycode is Key.Pageup or Key.Pagedown or Key.Home or Key.End &&
            ScrollForKey(key.Keycode)) GetViewport().SetInputAsHandled();
    }

    private void HandleReadingInput(InputEvent inputEvent)
    {
        if (!_active) return;
        // Clicking the letter gives the scroll focus, so later keys arrive through this handler.
        if (inputEvent is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) _scroll.GrabFocus();
        // AcceptEvent stops a handled key from also driving focus navigation or reaching
        // _UnhandledKeyInput.
        if (inputEvent is InputEventKey key && key.Pressed && ScrollForKey(key.Keycode)) _scroll.AcceptEvent();
    }

    private bool ScrollForKey(Key key)
    {
        // The scroll limit is content height minus the visible page, never below zero. For
        // example, MaxValue 3000 and Page 900 give 2100, and a short letter gives 0.
        double max = Mathf.Max(0d, _scroll.GetVScrollBar().MaxValue - _scroll.GetVScrollBar().Page);
        // A page moves 85% of the visible height, so some lines stay in view across the jump. The
        // step is at least 1.
        float pageStep = Mathf.Max(1f, _scroll.Size.Y * 0.85f);
        // One line step is 1.5 times the body font size: 36 gives 54.
        float lineStep = _body.GetThemeFontSize("font_size") * 1.5f;
        double next = key switch
        {
            Key.Up => _scroll.ScrollVertical - lineStep,
            Key.Down => _scroll.ScrollVertical + lineStep,
            Key.Pageup => _scroll.ScrollVertical - pageStep,
            Key.Pagedown => _scroll.ScrollVertical + pageStep,
            Key.Home => 0d,
            Key.End => max,
            _ => double.NaN
        };
        // NaN marks keys this method does not scroll, so callers leave them unconsumed.
        if (double.IsNaN(next)) return false;
        // The target is clamped to the range 0 to max, then truncated to whole pixels.
        _scroll.ScrollVertical = (int)Math.Clamp(next, 0d, max);
        return true;
    }

    private void UpdateReadableFonts()
    {
        if (_viewport is null || !IsInsideTree()) return;
        // This gives the combined scale from this screen's canvas to final window pixels.
        Vector2 scale = (_viewport.GetFinalTransform() * GetGlobalTransformWithCanvas()).Scale;
        // Absolute values ignore flips, and the smaller axis is used. The 0.01 floor keeps the
        // divisions below finite.
        float worldToCanvas = Mathf.Max(0.01f, Mathf.Min(Mathf.Abs(scale.X), Mathf.Abs(scale.Y)));
        // All lengths below are actual output pixels, so fullscreen and windowed
        // modes keep the same minimum type size without changing the 2560x1440
        // design coordinates or the shared paper/glass geometry.
        _body.AddThemeFontSizeOverride("font_size", Math.Max(36, Mathf.CeilToInt(18f / worldToCanvas)));
        _opening.AddThemeFontSizeOverride("font_size", Math.Max(46, Mathf.CeilToInt(22f / worldToCanvas)));
        _signalCode.AddThemeFontSizeOverride("font_size", Math.Max(26, Mathf.CeilToInt(14f / worldToCanvas)));
    }

    private void LoadPaper()
    {
        NinePatchRect paperTexture = this.FindRequiredDescendant<NinePatchRect>("PaperTexture");
        Panel fallback = this.FindRequiredDescendant<Panel>("PaperFallback");
        try
        {
            paperTexture.Texture = AssetRegistry.Instance.Load<Texture2D>(PaperAssetKey);
            fallback.Visible = false;
        }
        catch (Exception e)
        {
            // On any load failure the texture is hidden and the fallback panel is shown. The
            // failure is then recorded and logged as a warning, so the screen stays readable.
            paperTexture.Visible = false;
            fallback.Visible = true;
            RecordInteraction("resource_failed", "letter_paper_load_failed", PaperAssetKey);
            GD.PushWarning($"Unable to load {PaperAssetKey}; using a readable letter panel: {e.Message}");
        }
    }

    private void ConfigureFocusOrder()
    {
        Button back = this.FindRequiredDescendant<Button>("BackButton");
        Control[] nodes = [_scroll, back];
        for (int i = 0; i < nodes.Length; i++)
        {
            // The focus chain is circular. With two nodes, index 0 gets (0-1+2)%2 = 1 as previous
            // and 1 as next, so each points to the other both ways.
            nodes[i].FocusPrevious = nodes[i].GetPathTo(nodes[(i - 1 + nodes.Length) % nodes.Length]);
            nodes[i].FocusNext = nodes[i].GetPathTo(nodes[(i + 1) % nodes.Length]);
        }
        _surfaceShell.ExtendFocusChain(back, _scroll);
    }

    private void RequestReturnToMain()
    {
        // Back and Escape do nothing once the screen is inactive.
        if (_active) RequestIntent(MainScreenIntentKind.ReturnToMain);
    }

    public override void _ExitTree()
    {
        // Exit cancels any reveal. The null checks below cover a screen that left the tree before
        // _Ready assigned its fields.
        Exit();
        SetNotifyTransform(false);
        if (_viewport is not null) _viewport.SizeChanged -= UpdateReadableFonts;
        _viewport = null;
        if (_scroll is not null) _scroll.GuiInput -= HandleReadingInput;
        if (_surfaceShell is not null) _surfaceShell.BackRequested -= RequestReturnToMain;
    }
}
