/*
 * Defines the value types for the reasoning board: a slot made of a category and a one-based
 * column, and an undirected link between two stories. The connection sorts its ids when built, so
 * equal pairs compare equal whichever order they were passed in.
 */
using System;

namespace MisaDex.Gameplay.Story;

/// <summary>Four column slots under each reason category.</summary>
public readonly record struct StoryReasonSlot(StoryReasonCategory Category, int Column)
{
    public const int ColumnsPerCategory = 4;

    /// <summary>
    /// Reports validity instead of throwing: column 0 or 5, or an undefined enum value, gives
    /// false.
    /// </summary>
    public bool IsValid => Enum.IsDefined(Category) &&
                           Column is >= 1 and <= ColumnsPerCategory;
}

/// <summary>An unordered edge between two distinct story identities.</summary>
public readonly record struct StoryReasonConnection
{
    public StoryReasonConnection(string firstStoryId, string secondStoryId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(firstStoryId);
        ArgumentException.ThrowIfNullOrWhiteSpace(secondStoryId);

        if (string.Equals(firstStoryId, secondStoryId, StringComparison.Ordinal))
        {
            throw new ArgumentException("A story card cannot connect to itself.");
        }

        // Ordinal ordering makes ("b", "a") and ("a", "b") store First "a" and Second "b", so the
        // two values are equal under record equality.
        if (string.CompareOrdinal(firstStoryId, secondStoryId) < 0)
        {
            FirstStoryId = firstStoryId;
            SecondStoryId = secondStoryId;
            return;
        }

        FirstStoryId = secondStoryId;
        SecondStoryId = firstStoryId;
    }

    public string FirstStoryId { get; }
    public string SecondStoryId { get; }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, the same rule the constructor uses.
    /// </summary>
    public bool Contains(string storyId) =>
        string.Equals(FirstStoryId, storyId, StringComparison.Ordinal) ||
        string.Equals(SecondStoryId, storyId, StringComparison.Ordinal);
}
