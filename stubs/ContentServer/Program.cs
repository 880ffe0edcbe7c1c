// Stand-in for the runtime content server, as a console program. It serves one folder of asset
// files (named <asset_key>.<png|gifanim|ogv|mp3|wav|glb>) as a channel; the origin, token and
// channel default to the game's albenia/runtime_* settings in project.godot.
// Usage: dotnet run --project stubs/ContentServer -- <folder> [--base_url U] [--token T] [--channel C] [--sequence N]
using System.Text.RegularExpressions;
using MisaDex.Stubs.ContentServer;

var options = new Dictionary<string, string>();
string? folder = null;
for (var index = 0; index < args.Length; index++)
{
    if (args[index].StartsWith("--") && index + 1 < args.Length) options[args[index][2..]] = args[++index];
    else folder = args[index];
}
if (folder == null || !Directory.Exists(folder))
{
    Console.Error.WriteLine("Usage: ContentServer <folder> [--base_url U] [--token T] [--channel C] [--sequence N]");
    return 2;
}
string Setting(string name, string fallback)
{
    if (options.TryGetValue(name, out var value)) return value;
    for (var dir = new DirectoryInfo(Environment.CurrentDirectory); dir != null; dir = dir.Parent)
    {
        var project = Path.Combine(dir.FullName, "project.godot");
        if (!File.Exists(project)) continue;
        var match = Regex.Match(File.ReadAllText(project), $"^runtime_{name}=\"([^\"]*)\"", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : fallback;
    }
    return fallback;
}
var channel = Setting("channel", "test");
await using var server = await RuntimeContentServer.StartAsync(
    Setting("token", "local-runtime-token"),
    new Dictionary<string, string> { [channel] = Path.GetFullPath(folder) },
    Setting("base_url", "http://127.0.0.1:0"),
    options.TryGetValue("sequence", out var first) ? int.Parse(first) : null);
Console.WriteLine($"Runtime content server on {server.BaseUrl}, channel '{channel}' from {Path.GetFullPath(folder)}; Ctrl+C stops it.");
await server.WaitForShutdownAsync();
return 0;
