using System;
using System.Collections.Generic;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>
/// A model scene to show: its model asset and the props it declares. Prop nodes in the model are
/// named by the last part of their asset key ("model.x.prop01" is node "prop01"). A prop card shows
/// the prop's own model alone.
/// </summary>
public sealed record ModelSceneDefinition(string Id, string ModelAssetKey, IReadOnlyList<string> PropAssetKeys, bool IsPropOnly)
{
    public static ModelSceneDefinition FromStorySignal(StorySignalDefinition signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        if (signal.Kind != StorySignalKind.Model) throw new ArgumentException($"Not a model signal: {signal.Id}", nameof(signal));
        return new(signal.Id, signal.AssetKey, signal.IsPropCard ? [] : signal.ModelPropAssetKeys, signal.IsPropCard);
    }

    public static string PropNodeName(string propAssetKey) => propAssetKey[(propAssetKey.LastIndexOf('.') + 1)..];
}
