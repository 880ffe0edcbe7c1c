using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// The board page area that takes dropped story cards. It marks the slot under a dragged card; the
/// screen hit-tests drops against its size and transform.
/// </summary>
public partial class ReasonBoardDropSurface : Control
{
    private Panel? _dropTarget;

    public override void _Ready()
    {
        // The surface only marks; pointer input passes through to the cards and the viewport.
        MouseFilter = MouseFilterEnum.Ignore;
        if (Size == Vector2.Zero) Size = ReasonBoardLayout.PageSize;
        _dropTarget = new Panel { Name = "DropTarget", Size = ReasonBoardLayout.CardSize, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        AddChild(_dropTarget);
    }

    /// <summary>Null (pointer off the board, or drag over) hides the mark.</summary>
    public void UpdateStoryDragPosition(Vector2? boardPosition)
    {
        if (_dropTarget is null) return;
        StoryReasonSlot? slot = boardPosition is { } position ? ReasonBoardLayout.GetSlotAt(position) : null;
        _dropTarget.Visible = slot is not null;
        if (slot is { } target) _dropTarget.Position = ReasonBoardLayout.GetCardPosition(target);
    }
}
