using System;
using System.Collections.Generic;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

/// <summary>
/// Draws the links between board cards, centre to centre. Both collections are kept by reference,
/// so the lines follow the board as it changes; each change asks for a redraw through Bind.
/// </summary>
public partial class ReasonConnectionLayer : Control
{
    private static readonly Color LineColor = new(0.35f, 0.9f, 1f, 0.9f);
    private const float LineWidth = 6f;
    private IReadOnlyCollection<StoryReasonConnection> _connections = Array.Empty<StoryReasonConnection>();
    private IReadOnlyDictionary<string, ReasonEvidenceCardButton> _cards = new Dictionary<string, ReasonEvidenceCardButton>();
    private StoryReasonConnection? _animated;
    private float _animatedProgress;
    private bool _animatedConnected;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        if (Size == Vector2.Zero) Size = ReasonBoardLayout.PageSize;
    }

    /// <summary>Bind(null, null) clears the layer.</summary>
    public void Bind(IReadOnlyCollection<StoryReasonConnection>? connections, IReadOnlyDictionary<string, ReasonEvidenceCardButton>? cards)
    {
        _connections = connections ?? Array.Empty<StoryReasonConnection>();
        _cards = cards ?? new Dictionary<string, ReasonEvidenceCardButton>();
        QueueRedraw();
    }

    /// <summary>
    /// One link drawn part way: a new link grows from its first card (progress 0..1), a removed
    /// one fades out. Null ends the animation.
    /// </summary>
    public void SetAnimatedConnection(StoryReasonConnection? connection, float progress, bool connected)
    {
        _animated = connection;
        _animatedProgress = Math.Clamp(progress, 0f, 1f);
        _animatedConnected = connected;
        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach (StoryReasonConnection connection in _connections)
        {
            if (connection != _animated && TryGetEnds(connection, out Vector2 from, out Vector2 to))
                DrawLine(from, to, LineColor, LineWidth, true);
        }
        if (_animated is not { } animated || !TryGetEnds(animated, out Vector2 start, out Vector2 end)) return;
        if (_animatedConnected) DrawLine(start, start.Lerp(end, _animatedProgress), LineColor, LineWidth, true);
        else DrawLine(start, end, new Color(LineColor, LineColor.A * (1f - _animatedProgress)), LineWidth, true);
    }

    private bool TryGetEnds(StoryReasonConnection connection, out Vector2 from, out Vector2 to)
    {
        from = to = Vector2.Zero;
        if (!_cards.TryGetValue(connection.FirstStoryId, out ReasonEvidenceCardButton? first)
            || !_cards.TryGetValue(connection.SecondStoryId, out ReasonEvidenceCardButton? second)
            || !IsInstanceValid(first) || !IsInstanceValid(second))
            return false;
        from = first.Position + first.Size * 0.5f;
        to = second.Position + second.Size * 0.5f;
        return true;
    }
}
