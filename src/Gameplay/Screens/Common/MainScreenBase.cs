using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.AiUsage;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Story;
using MisaDex.Gameplay.Telemetry;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// A full-screen page of the receiver. MainScreenNavigator creates it, hands it Sfx, Telemetry and
/// the intent route, adds it to the host and calls Enter; screens ask for navigation only through
/// RequestIntent.
/// </summary>
public abstract partial class MainScreenBase : Control
{
    public abstract MainScreenId ScreenId { get; }

    public IReceiverSfx? Sfx { get; set; }

    public BetaTelemetry Telemetry { get; set; } = BetaTelemetry.Disabled;

    /// <summary>Set by the navigator while the screen is active; intents raised without it are dropped.</summary>
    internal Action<MainScreenIntent>? IntentHandler { get; set; }

    public virtual bool SupportsRingMenu => false;

    public virtual void ToggleRingMenu()
    {
    }

    /// <summary>Called each time the screen becomes the shown one (also after a panel or the widget state).</summary>
    public virtual void Enter()
    {
    }

    /// <summary>Called when the screen is covered, suspended or leaves.</summary>
    public virtual void Exit()
    {
    }

    /// <summary>Internal as well, so the screen's surface shell can raise its Dock intent.</summary>
    protected internal void RequestIntent(MainScreenIntentKind kind, StorySignalDefinition? signal = null)
    {
        IntentHandler?.Invoke(new MainScreenIntent(kind, signal));
    }

    /// <summary>Records a player interaction on this screen: (name, result, object id, number).</summary>
    protected void RecordInteraction(string name, string? result = null, string? id = null, double? value = null, double? seconds = null)
    {
        Telemetry.Record(name, ScreenId.ToString(), id, result, null, value ?? seconds);
    }

    /// <summary>Finds a node by name anywhere below the screen; throws when it is missing or of another type.</summary>
    protected T FindRequiredDescendant<T>(string name) where T : Node
    {
        // A scene holds the node somewhere below the screen; the direct child is the last resort.
        var node = FindChild(name, true, false) ?? GetNode<T>(name);
        return node as T ?? throw new InvalidOperationException(
            $"{GetType().Name} requires a {typeof(T).Name} named {name}, found {node?.GetType().Name ?? "none"}.");
    }

    /// <summary>Gives the named TextureRect below the screen its asset; hides it when the asset cannot load.</summary>
    protected void LoadTextureOrHide(string nodeName, string assetKey)
    {
        var view = FindRequiredDescendant<TextureRect>(nodeName);
        try
        {
            view.Texture = AssetRegistry.Instance.Load<Texture2D>(assetKey);
        }
        catch (Exception exception)
        {
            view.Texture = null;
            view.Visible = false;
            GD.PushWarning($"{GetType().Name}: {nodeName} hidden, {exception.Message}");
        }
    }

    /// <summary>Shows the pending-story state on the screen's surface shell, when it has one.</summary>
    public void ApplyStoryAvailability(bool hasPending)
    {
        (FindChild("SurfaceShell", true, false) as ReceiverSurfaceShell)?.ApplyStoryAvailability(hasPending);
    }

    /// <summary>Shows the AI usage summary on every indicator layer the screen holds.</summary>
    public void ApplyAiUsageSummary(AiUsageReceiverSummary summary)
    {
        foreach (var layer in FindChildren("*", "", true, false))
            (layer as AiUsageIndicatorLayer)?.ApplySummary(summary);
    }
}
