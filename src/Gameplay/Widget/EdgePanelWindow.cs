using System;
using Godot;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.Screens.Common;

namespace MisaDex.Gameplay.Widget;

/// <summary>
/// The desktop widget window ("WidgetWindow"): a small borderless window at the screen's edge that
/// shows the AI usage summary in the compact indicator layout and lights the story arrival lens
/// while a story waits. The last values pushed are kept, so a window built later shows them.
/// </summary>
public partial class EdgePanelWindow : Window
{
    public static readonly Vector2I PanelSize = new(420, 300);
    private AiUsageIndicatorLayer? _usage;
    private StoryArrivalIndicator? _indicator;
    private AiUsageReceiverSummary _summary = AiUsageReceiverSummary.Offline;
    private bool _hasPendingStory;

    internal WidgetPresentationState PresentationState { get; private set; }

    public override void _Ready()
    {
        Size = PanelSize;
        Borderless = true;
        Transparent = true;
        AlwaysOnTop = true;
        Unresizable = true;
        try
        {
            _usage = new AiUsageIndicatorLayer { Name = "UsageLayer", CompactLayout = true, Size = new Vector2(PanelSize.X, 220) };
            // The three slots in a row across the top 220 px and the lens centred below them.
            _usage.ConfigureLayout([new(75, 110), new(210, 110), new(345, 110)], [50, 50, 50]);
            AddChild(_usage);
            _indicator = new StoryArrivalIndicator { Name = "StoryArrivalIndicator", Position = new Vector2(0, 220), Size = new Vector2(PanelSize.X, 80) };
            _indicator.ConfigureLayout(new Vector2(210, 40), 20);
            AddChild(_indicator);
            PresentationState = WidgetPresentationState.Ready;
        }
        catch (InvalidOperationException exception)
        {
            PresentationState = WidgetPresentationState.Failed;
            GD.PushWarning("Widget presentation is unavailable: " + exception.Message);
        }
        ApplyAiUsageSummary(_summary);
        ApplyStoryAvailability(_hasPendingStory);
    }

    public void ApplyAiUsageSummary(AiUsageReceiverSummary summary)
    {
        _summary = summary ?? AiUsageReceiverSummary.Offline;
        if (PresentationState == WidgetPresentationState.Ready) _usage!.ApplySummary(_summary);
    }

    public void ApplyStoryAvailability(bool hasPending)
    {
        _hasPendingStory = hasPending;
        if (PresentationState == WidgetPresentationState.Ready) _indicator!.SetPendingStory(hasPending);
    }
}
