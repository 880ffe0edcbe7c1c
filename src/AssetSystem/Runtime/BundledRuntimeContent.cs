using Godot;

namespace MisaDex.AssetSystem.Runtime;

/// <summary>
/// The offline beta ships its content inside the program and plays it without the content
/// server; its story progress is kept apart. The project setting
/// albenia/bundled_runtime_content turns it on.
/// </summary>
public static class BundledRuntimeContent
{
    public const string ProjectSetting = "albenia/bundled_runtime_content";

    public static bool IsEnabled => ProjectSettings.GetSetting(ProjectSetting, false).AsBool();
}
