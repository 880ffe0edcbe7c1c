/*
 * Holds story progress for JSON saving through System.Text.Json, with every property given an
 * explicit snake_case name. The top-level snapshot records flags, the pending and received story
 * ids, and lists of nested records for prop shots, board placements and connections. Every
 * collection starts empty, so a new snapshot writes empty arrays and an object rather than nulls.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MisaDex.Gameplay.Story;

public sealed class StoryProgressSnapshot
{
    /// <summary>
    /// A document without "schema_version" deserializes with this value, because the property
    /// initializer runs before fields are read.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("opening_started")]
    public bool? OpeningStarted { get; set; }

    [JsonPropertyName("first_contact_initialized")]
    public bool FirstContactInitialized { get; set; }

    [JsonPropertyName("story_pacing")]
    public string? StoryPacing { get; set; }

    [JsonPropertyName("reason_tutorial_step")]
    public ReasonTutorialStep ReasonTutorialStep { get; set; }

    [JsonPropertyName("reason_reward_hint_seen")]
    public bool ReasonRewardHintSeen { get; set; }

    [JsonPropertyName("remaining_effective_seconds")]
    public double RemainingEffectiveSeconds { get; set; }

    [JsonPropertyName("pending_story_id")]
    public string? PendingStoryId { get; set; }

    [JsonPropertyName("received_story_ids")]
    public List<string> ReceivedStoryIds { get; set; } = [];

    [JsonPropertyName("decrypted_model_story_ids")]
    public List<string> DecryptedModelStoryIds { get; set; } = [];

    [JsonPropertyName("unlocked_reasoning_reward_ids")]
    public List<string> UnlockedReasoningRewardIds { get; set; } = [];

    [JsonPropertyName("favorite_story_ids")]
    public List<string> FavoriteStoryIds { get; set; } = [];

    [JsonPropertyName("prop_shots")]
    public List<StoryPropShotSnapshot> PropShots { get; set; } = [];

    [JsonPropertyName("placements")]
    public List<StoryPlacementSnapshot> Placements { get; set; } = [];

    [JsonPropertyName("connections")]
    public List<StoryConnectionSnapshot> Connections { get; set; } = [];

    /// <summary>
    /// Keys and values are plain strings, and nothing in this class validates them.
    /// </summary>
    [JsonPropertyName("purchase_intent_responses")]
    public Dictionary<string, string> PurchaseIntentResponses { get; set; } = [];
}

/// <summary>
/// Pairs a source story id with a prop asset key, the same two inputs StoryPropCard.Create takes to
/// rebuild the card.
/// </summary>
public sealed class StoryPropShotSnapshot
{
    [JsonPropertyName("source_story_id")] public string? SourceStoryId { get; set; }
    [JsonPropertyName("prop_asset_key")] public string? PropAssetKey { get; set; }
}

public sealed class StoryPlacementSnapshot
{
    [JsonPropertyName("story_id")]
    public string? StoryId { get; set; }

    [JsonPropertyName("category")]
    public StoryReasonCategory Category { get; set; }

    /// <summary>
    /// Nothing here enforces the 1 to 4 range that StoryReasonSlot.IsValid checks.
    /// </summary>
    [JsonPropertyName("column")]
    public int Column { get; set; }
}

public sealed class StoryConnectionSnapshot
{
    /// <summary>
    /// Nothing here enforces the ordinal ordering or the distinctness that the
    /// StoryReasonConnection constructor imposes.
    /// </summary>
    [JsonPropertyName("first_story_id")]
    public string? FirstStoryId { get; set; }

    [JsonPropertyName("second_story_id")]
    public string? SecondStoryId { get; set; }
}
