/*
 * Keeps an ordered list of up to MaximumItems full paths to files or folders and saves it as a
 * JSON string array in clothesline.json under the data directory. Load reads the record once.
 * Every change builds a new list and hands it to Commit, which writes a temporary file, moves it
 * over the record and only then swaps the in-memory list, so a failed write leaves Items
 * unchanged. All path comparisons ignore case.
 */
using System.Text.Json;

namespace WatchLock;

/// <summary>One user-level JSON record; no helper process or file contents are read.</summary>
public sealed class ShelfStore(string directory)
{
    public const int MaximumItems = 60;
    public string DataDirectory { get; } = directory;
    public string CapturesDirectory => Path.Combine(DataDirectory, "Captures");
    private string FilePath => Path.Combine(DataDirectory, "clothesline.json");
    public IReadOnlyList<string> Items => items.AsReadOnly();

    private List<string> items = [];

    public void Load()
    {
        if (!File.Exists(FilePath)) return;
        // A JSON null literal is rejected here, and malformed JSON throws from the serializer.
        // Unlike Add, loading does not check that entries still exist; it only drops blank or
        // relative paths, removes case-insensitive duplicates keeping the first, and caps the
        // count.
        var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath))
            ?? throw new InvalidDataException("晾衣绳记录格式无效。");
        items = loaded
            .Where(path => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumItems)
            .ToList();
    }

    /// <summary>
    /// Returns how many paths were added. Each input is normalized with GetFullPath, and
    /// unparseable paths are skipped. An entry is added only if it exists on disk and is not
    /// already listed. With 59 items and three new existing paths, only the first is added and 1 is
    /// returned. The file is written only when the count changed.
    /// </summary>
    public int Add(IEnumerable<string> paths)
    {
        var next = new List<string>(items);
        var before = next.Count;
        foreach (var item in paths)
        {
            if (next.Count >= MaximumItems) break;
            string full;
            try
            {
                full = Path.GetFullPath(item);
            }
            catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if ((File.Exists(full) || Directory.Exists(full)) &&
                !next.Contains(full, StringComparer.OrdinalIgnoreCase))
                next.Add(full);
        }
        if (next.Count != before) Commit(next);
        return next.Count - before;
    }

    public void Remove(string path)
    {
        // Commits even when no entry matched, which rewrites the file with the same contents.
        Commit(items.Where(item => !string.Equals(item, path, StringComparison.OrdinalIgnoreCase)).ToList());
    }

    public bool Replace(string source, string destination)
    {
        var index = items.FindIndex(path => string.Equals(path, source, StringComparison.OrdinalIgnoreCase));
        // The destination must be an existing file, not a folder. It takes the source's position
        // in the list.
        if (index < 0 || !File.Exists(destination)) return false;
        var next = new List<string>(items) { [index] = Path.GetFullPath(destination) };
        Commit(next);
        return true;
    }

    public void Clear() => Commit([]);

    /// <summary>User-controlled ordering on the rope; never changes files on disk.</summary>
    public void Move(string path, int index)
    {
        var from = items.FindIndex(item => string.Equals(item, path, StringComparison.OrdinalIgnoreCase));
        if (from < 0) return;
        var next = new List<string>(items);
        var item = next[from];
        next.RemoveAt(from);
        // The index is clamped against the list after removal. For three items, moving the first
        // to index 10 clamps to 2, so it ends up last.
        next.Insert(Math.Clamp(index, 0, next.Count), item);
        if (!next.SequenceEqual(items)) Commit(next);
    }

    /// <summary>Drops the moved item and points any moved folder child at its adopted destination.</summary>
    public void Moved(string source, string destination)
    {
        // Trimming the trailing separator lets a source given as a folder path ending in a
        // separator match the stored entry. Entries that FileTransfers.IsWithin places under it
        // are rebased, so with source C:\in and destination D:\out, C:\in\x\a.png becomes
        // D:\out\x\a.png. Distinct then collapses any entries that now coincide.
        var old = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        var next = items.Where(path => !string.Equals(path, old, StringComparison.OrdinalIgnoreCase))
            .Select(path => FileTransfers.IsWithin(path, old)
                ? Path.Combine(destination, Path.GetRelativePath(old, path)) : path)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Commit(next);
    }

    private void Commit(List<string> next)
    {
        Directory.CreateDirectory(DataDirectory);
        // A fresh name for each commit keeps concurrent writes from sharing a temp file. The
        // finally block removes it only if the move did not consume it.
        var temp = Path.Combine(DataDirectory, $"shelf-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(next));
            File.Move(temp, FilePath, overwrite: true);
            items = next;
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
