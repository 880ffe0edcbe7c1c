// Stand-in for the Godot engine (GodotSharp 4.4.1): whole-file reads through FileAccess, on the
// folders res:// and user:// stand for.
namespace Godot;

public partial class FileAccess : RefCounted
{
    [ThreadStatic] private static Error _openError;

    public static string GetFileAsString(string path)
    {
        try
        {
            string text = File.ReadAllText(ProjectSettings.GlobalizePath(path));
            _openError = Error.Ok;
            return text;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _openError = exception is FileNotFoundException or DirectoryNotFoundException ? Error.FileNotFound : Error.FileCantOpen;
            return "";
        }
    }

    public static Error GetOpenError() => _openError;
}
