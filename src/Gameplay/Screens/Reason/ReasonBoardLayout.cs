using System;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// Where the Reason board sits on the 2560×1440 screen and where each slot sits on the board page.
/// Categories are the rows (Human at the top) and columns 1..4 run left to right.
/// </summary>
public static class ReasonBoardLayout
{
    /// <summary>
    /// The graph viewport on screen, between the clue tray and the reward preview. The board
    /// background is cut from the screen background at this rect.
    /// </summary>
    public static readonly Rect2 GraphBounds = new(800, 200, 980, 980);
    /// <summary>
    /// The board page in its own coordinates; at 44 percent zoom it fills GraphBounds.
    /// </summary>
    public static readonly Vector2 PageSize = new(2240, 2240);
    public static readonly Vector2 CardSize = new(380, 212);
    /// <summary>
    /// Distance between neighbouring slots, the same across and down. Each slot owns the square of
    /// this size centred on its card, so a drop anywhere in that square lands on the slot.
    /// </summary>
    public const float SlotPitch = 500;
    private static readonly Vector2 FirstCardPosition = new(180, 264);

    /// <summary>
    /// Top-left corner of the card in a slot, inside EvidenceCards. Human column 1 is (180, 264);
    /// Nature column 4 is (1680, 1764).
    /// </summary>
    public static Vector2 GetCardPosition(StoryReasonSlot slot)
    {
        if (!slot.IsValid) throw new ArgumentOutOfRangeException(nameof(slot), "Not a board slot.");
        return FirstCardPosition + new Vector2(slot.Column - 1, (int)slot.Category - 1) * SlotPitch;
    }

    /// <summary>The slot whose square holds a board point, or null outside the 4×4 grid.</summary>
    public static StoryReasonSlot? GetSlotAt(Vector2 boardPosition)
    {
        Vector2 cell = ((boardPosition - FirstCardPosition - CardSize * 0.5f) / SlotPitch + new Vector2(0.5f, 0.5f)).Floor();
        StoryReasonSlot slot = new((StoryReasonCategory)((int)cell.Y + 1), (int)cell.X + 1);
        return slot.IsValid ? slot : null;
    }
}
