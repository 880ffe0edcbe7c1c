/*
 * Builds a derived card for one prop of a model story. It rejects any source that is not a model
 * story, that is itself a prop card, or that does not declare the given key.
 */
using System;
using System.Linq;

namespace MisaDex.Gameplay.Story;

/// <summary>Creates child presentation cards for props declared by a model story.</summary>
public static class StoryPropCard
{
    public static StorySignalDefinition Create(
        StorySignalDefinition source,
        string propAssetKey)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(propAssetKey);

        // The position in the source's declared key list gives the zero-based index that numbers
        // the card.
        var index = source.ModelPropAssetKeys.ToList().IndexOf(propAssetKey);
        if (source.Kind != StorySignalKind.Model || source.IsPropCard || index < 0)
        {
            throw new ArgumentException(
                "A shot must reference a prop declared by its source model story.");
        }

        // With the key at index 2, the code becomes "{Code} / P03" and the title ends "— PROP 03".
        // The id depends only on the key, so two sources declaring the same key yield the same id.
        return new StorySignalDefinition(
            source.Sequence,
            $"prop-shot:{propAssetKey}",
            $"{source.Code} / P{index + 1:D2}",
            $"{source.Title} — PROP {index + 1:D2}",
            StorySignalKind.Model,
            assetKey: propAssetKey,
            sourceStoryId: source.Id);
    }
}
