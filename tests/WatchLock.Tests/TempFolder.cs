/*
 * Gives each test a scratch folder; File and Folder build paths under it, and disposing deletes
 * the whole tree.
 */
namespace WatchLock.Tests;

/// <summary>A new folder under the temp path, removed with everything in it.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("watchlock-").FullName;

    public string File(string name, string text = "x")
    {
        var path = System.IO.Path.Combine(Path, name);
        // Creates any missing parent folders first, so a name such as "sub/a.txt" can be written.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string Folder(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose() => Directory.Delete(Path, true);
}
