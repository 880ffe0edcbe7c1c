/*
 * Creates a unique directory under the system temp folder on construction and deletes it, contents
 * included, on dispose.
 */
namespace MisaDex.Tests.Support;

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's directory apart from others.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "misadex-tests", Guid.NewGuid().ToString("N"));
    public TempDir() { Directory.CreateDirectory(Path); }
    public void Dispose() { if (Directory.Exists(Path)) Directory.Delete(Path, true); }
}
