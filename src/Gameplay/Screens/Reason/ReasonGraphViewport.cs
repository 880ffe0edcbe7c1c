using System;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// Clips the board page (child GraphPage) and shows it zoomed and panned. The wheel zooms about the
/// pointer, and dragging the empty board pans, except while a story card is being dragged.
/// </summary>
public partial class ReasonGraphViewport : Control
{
    public const int MinZoomPercent = 36;
    public const int MaxZoomPercent = 52;
    public const int ZoomStepPercent = 4;

    private Control? _page;
    private Panel? _keyboardTarget;
    private int _zoomPercent = MinZoomPercent;
    private bool _storyDragActive;
    private bool _panning;

    public int ZoomPercent => _zoomPercent;
    public event Action? ViewChanged;

    public override void _Ready()
    {
        ClipContents = true;
        // Without a size from the scene the viewport takes the board's place on the design screen.
        if (Size == Vector2.Zero)
        {
            Position = ReasonBoardLayout.GraphBounds.Position;
            Size = ReasonBoardLayout.GraphBounds.Size;
        }
        _page = GetNode<Control>("GraphPage");
        _page.Size = ReasonBoardLayout.PageSize;
        _keyboardTarget = new Panel { Name = "KeyboardTarget", Size = ReasonBoardLayout.CardSize, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _page.AddChild(_keyboardTarget);
        AutoFit();
    }

    /// <summary>
    /// The largest zoom at which the whole page fits, within 36..52 percent, with the page centred.
    /// A 980-pixel square viewport on the 2240 page gives 43 percent.
    /// </summary>
    public void AutoFit()
    {
        if (_page is null) return;
        Vector2 fit = Size / ReasonBoardLayout.PageSize;
        _zoomPercent = Math.Clamp(Mathf.FloorToInt(Math.Min(fit.X, fit.Y) * 100), MinZoomPercent, MaxZoomPercent);
        _page.Scale = Vector2.One * (_zoomPercent / 100f);
        SetPan((Size - ReasonBoardLayout.PageSize * (_zoomPercent / 100f)) * 0.5f);
    }

    public void ZoomIn() => SetZoom(_zoomPercent + ZoomStepPercent, Size * 0.5f);

    public void ZoomOut() => SetZoom(_zoomPercent - ZoomStepPercent, Size * 0.5f);

    /// <summary>Pans the least distance that brings a rect of the page fully into view.</summary>
    public void EnsureDesignRectVisible(Rect2 rect)
    {
        if (_page is null) return;
        Vector2 start = _page.Position + rect.Position * (_zoomPercent / 100f);
        Vector2 end = start + rect.Size * (_zoomPercent / 100f);
        Vector2 shift = new(
            start.X < 0 ? -start.X : end.X > Size.X ? Size.X - end.X : 0,
            start.Y < 0 ? -start.Y : end.Y > Size.Y ? Size.Y - end.Y : 0);
        if (shift != Vector2.Zero) SetPan(_page.Position + shift);
    }

    public void SetStoryDragActive(bool active)
    {
        _storyDragActive = active;
        if (active) _panning = false;
    }

    /// <summary>Marks the slot chosen by keyboard placement and scrolls it into view; null hides the mark.</summary>
    public void SetKeyboardTarget(StoryReasonSlot? slot)
    {
        if (_keyboardTarget is null) return;
        _keyboardTarget.Visible = slot is not null;
        if (slot is not { } target) return;
        _keyboardTarget.Position = ReasonBoardLayout.GetCardPosition(target);
        EnsureDesignRectVisible(new Rect2(_keyboardTarget.Position, ReasonBoardLayout.CardSize));
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (_page is null || _storyDragActive) return;
        switch (@event)
        {
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel:
                SetZoom(_zoomPercent + (wheel.ButtonIndex == MouseButton.WheelUp ? ZoomStepPercent : -ZoomStepPercent), wheel.Position);
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } button:
                _panning = button.Pressed;
                break;
            case InputEventMouseMotion motion when _panning:
                SetPan(_page.Position + motion.Relative);
                AcceptEvent();
                break;
        }
    }

    /// <summary>Zooms keeping the page point under <paramref name="anchor"/> (viewport coordinates) in place.</summary>
    private void SetZoom(int percent, Vector2 anchor)
    {
        if (_page is null) return;
        percent = Math.Clamp(percent, MinZoomPercent, MaxZoomPercent);
        Vector2 pagePoint = (anchor - _page.Position) / (_zoomPercent / 100f);
        _zoomPercent = percent;
        _page.Scale = Vector2.One * (percent / 100f);
        SetPan(anchor - pagePoint * (percent / 100f));
    }

    /// <summary>
    /// A page axis narrower than the viewport is centred; a wider one may not leave a gap at
    /// either edge.
    /// </summary>
    private void SetPan(Vector2 position)
    {
        Vector2 scaled = ReasonBoardLayout.PageSize * (_zoomPercent / 100f);
        _page!.Position = new Vector2(
            scaled.X <= Size.X ? (Size.X - scaled.X) * 0.5f : Math.Clamp(position.X, Size.X - scaled.X, 0),
            scaled.Y <= Size.Y ? (Size.Y - scaled.Y) * 0.5f : Math.Clamp(position.Y, Size.Y - scaled.Y, 0));
        ViewChanged?.Invoke();
    }
}
