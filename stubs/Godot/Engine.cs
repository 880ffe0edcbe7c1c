// Stand-in for the Godot engine (GodotSharp 4.4.1): the engine's singletons. res:// is the folder
// that holds project.godot, whose settings ProjectSettings reads; user:// is the folder named by the
// GODOT_USER_DATA_DIR environment variable, else Godot's own per-project user folder.
using System.Globalization;

namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    /// <summary>Loads a resource; one that isn't there loads as a blank placeholder of the asked type.</summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path)!;
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace, IgnoreDeep, ReplaceDeep }
    private static readonly Dictionary<(string, Type), Resource> Cache = [];

    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    public static T? Load<T>(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse) where T : class
    {
        // cacheMode is ignored and a cached resource is always returned; in the engine Ignore and
        // Replace load the file anew.
        if (Cache.TryGetValue((path, typeof(T)), out var cached)) return cached as T;
        var resource = (Resource)Activator.CreateInstance(typeof(T) == typeof(Resource) ? typeof(Resource) : typeof(T), true)!;
        resource.ResourcePath = path;
        resource.LoadFrom(ProjectSettings.GlobalizePath(path));
        Cache[(path, typeof(T))] = resource;
        return resource as T;
    }
}

public static class ProjectSettings
{
    private static Dictionary<string, string>? _settings;
    private static string? _projectDir;

    /// <summary>The folder that holds project.godot: the first one found up from the program's folder, then up from the working folder.</summary>
    internal static string ProjectDir => _projectDir ??= FindProjectDir(AppContext.BaseDirectory) ?? FindProjectDir(Environment.CurrentDirectory)
        ?? throw new InvalidOperationException("project.godot was not found above the program's folder.");

    private static string? FindProjectDir(string start)
    {
        for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        return null;
    }

    private static Dictionary<string, string> Settings => _settings ??= Parse(File.ReadAllLines(Path.Combine(ProjectDir, "project.godot")));

    private static Dictionary<string, string> Parse(string[] lines)
    {
        var settings = new Dictionary<string, string>();
        var section = "";
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';')) continue;
            if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
            var equals = line.IndexOf('=');
            if (equals <= 0) continue;
            var key = line[..equals].Trim();
            settings[section.Length == 0 ? key : section + "/" + key] = line[(equals + 1)..].Trim();
        }
        return settings;
    }

    public static Variant GetSetting(string name, Variant defaultValue = default)
    {
        // A setting missing from project.godot gives defaultValue here, while the engine first
        // falls back to its own registered default for that setting.
        if (!Settings.TryGetValue(name, out var raw)) return defaultValue;
        if (raw.StartsWith('"') && raw.EndsWith('"')) return System.Text.RegularExpressions.Regex.Unescape(raw[1..^1]);
        if (raw is "true" or "false") return raw == "true";
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var real)) return real;
        // Any other value, such as Vector2(...) or an array, comes back as its raw text; the
        // engine parses it into its type.
        return raw;
    }

    /// <summary>Sets a setting for this run only (the editor would save it).</summary>
    public static void SetSetting(string name, Variant value) => Settings[name] = value.Obj is string text ? "\"" + text + "\"" : value.AsString();

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ProjectDir, path[6..]);
        if (path.StartsWith("user://")) return Path.Combine(OS.GetUserDataDir(), path[7..]);
        return path;
    }
}

public static class OS
{
    public static string GetName() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Linux";
    public static bool HasFeature(string tagName) => tagName switch
    {
        "standalone" => false,
        "editor" => false,
        "debug" => true,
        "pc" => true,
        "windows" => OperatingSystem.IsWindows(),
        "macos" => OperatingSystem.IsMacOS(),
        "linux" => OperatingSystem.IsLinux(),
        _ => false,
    };
    public static string GetUserDataDir()
    {
        var configured = Environment.GetEnvironmentVariable("GODOT_USER_DATA_DIR");
        if (!string.IsNullOrEmpty(configured)) return configured;
        var name = ProjectSettings.GetSetting("application/config/name", "Godot").AsString();
        // On Windows this is the local application data folder, where the engine uses the roaming
        // one.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", name);
    }
    public static string GetExecutablePath() => Environment.ProcessPath ?? "";

    /// <summary>Records what the file manager was asked to show; nothing is opened (stand-in).</summary>
    public static Error ShellShowInFileManager(string fileOrDirPath, bool openFolder = true)
    {
        LastShownInFileManager = fileOrDirPath;
        return File.Exists(fileOrDirPath) || Directory.Exists(fileOrDirPath) ? Error.Ok : Error.FileNotFound;
    }
    public static void Alert(string text, string title = "Alert!") => Console.Error.WriteLine($"ALERT {title}: {text}");

    /// <summary>The last path shown in the file manager (stand-in host use).</summary>
    public static string? LastShownInFileManager { get; private set; }
}

public static class DisplayServer
{
    public enum Feature
    {
        GlobalMenu, Subwindows, Touchscreen, Mouse, MouseWarp, Clipboard, VirtualKeyboard, CursorShape, CustomCursorShape,
        NativeDialog, Ime, WindowTransparency, Hidpi, Icon, NativeIcon, Orientation, SwapBuffers, ClipboardPrimary = 18,
        TextToSpeech, ExtendToTitle, ScreenCapture, StatusIndicator, NativeHelp, NativeDialogInput, NativeDialogFile,
        NativeDialogFileExtra, WindowDrag, ScreenExcludeFromCapture, WindowEmbedding, NativeDialogFileMime, EmojiAndSymbolPicker,
    }

    private static string _clipboard = "";
    public static string GetName() => "headless";
    /// <summary>The stand-in desktop has a clipboard and a status indicator area.</summary>
    public static bool HasFeature(Feature feature) => feature is Feature.Clipboard or Feature.StatusIndicator;
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard;
    public static string ClipboardGet() => _clipboard;
    /// <summary>
    /// A fixed rect whatever the screen argument; the engine reports that screen's real usable
    /// area.
    /// </summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(0, 0, 1920, 1040);
}
