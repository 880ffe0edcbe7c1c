using Godot;

namespace MisaDex.Infrastructure.Persistence;

/// <summary>
/// The pocket release keeps player data in a folder beside the program instead of user://. The
/// project setting albenia/portable_player_data turns it on.
/// </summary>
public static class PortablePlayerData
{
    public const string ProjectSetting = "albenia/portable_player_data";
    public const string FolderName = "PlayerData";

    public const string MacStorageFailureMessage =
        "深空接收机无法在应用所在的位置保存进度。请将应用拖到“应用程序”或“文稿”等可写入的文件夹后重新打开。";

    public static bool Enabled => ProjectSettings.GetSetting(ProjectSetting, false).AsBool();

    /// <summary>Beside the program, or beside the .app bundle on macOS.</summary>
    public static string Directory
    {
        get
        {
            string folder = Path.GetDirectoryName(OS.GetExecutablePath()) ?? "";
            // Inside a macOS bundle the program sits in X.app/Contents/MacOS.
            if (folder.EndsWith(Path.Combine(".app", "Contents", "MacOS"), StringComparison.Ordinal))
                folder = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(folder)))!;
            return Path.Combine(folder, FolderName);
        }
    }

    /// <summary>Creates the folder and writes and deletes a probe file; throws IOException or UnauthorizedAccessException.</summary>
    public static void CheckWritable(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        string probe = Path.Combine(directory, ".write-check-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(probe, "");
        File.Delete(probe);
    }
}
