/*
 * Converts the project setting "albenia/story_pacing" into a StoryPacingMode, with "player-test"
 * as the fallback when the setting is absent. Parse and GetId map the same two strings in opposite
 * directions, and any other string or mode value throws.
 */
using System;
using Godot;

namespace MisaDex.Gameplay.Story;

public static class StoryPacing
{
    public const string ProjectSetting = "albenia/story_pacing";

    public static StoryPacingMode ReadProjectSetting()
    {
        Variant configured = ProjectSettings.GetSetting(
            ProjectSetting,
            "player-test");
        return Parse(configured.AsString());
    }

    public static StoryPacingMode Parse(string value)
    {
        // Matching is exact and case-sensitive, so "Roadshow" or " roadshow" is rejected.
        return value switch
        {
            "player-test" => StoryPacingMode.PlayerTest,
            "roadshow" => StoryPacingMode.Roadshow,
            _ => throw new ArgumentException($"Unsupported story pacing: {value}", nameof(value)),
        };
    }

    public static string GetId(StoryPacingMode mode) => mode switch
    {
        StoryPacingMode.PlayerTest => "player-test",
        StoryPacingMode.Roadshow => "roadshow",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };
}
