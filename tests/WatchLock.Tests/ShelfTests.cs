using Xunit;

namespace WatchLock.Tests;

/// <summary>The clothesline record and drops into folder cards.</summary>
public class ShelfTests
{
    [Fact]
    public void DroppingAFileOntoAFolderCardMovesItAndTakesItsCardDown()
    {
        using var temp = new TempFolder();
        var file = temp.File("note.txt", "hello");
        var folder = temp.Folder("Inbox");
        var store = new ShelfStore(temp.Folder("data"));
        Assert.Equal(2, store.Add([file, folder]));

        // As Clothesline.Transfer joins them: plan, execute, then let the cards follow.
        foreach (var action in FileTransfers.Plan([file], folder))
        {
            FileTransfers.Execute(action, copy: false);
            store.Moved(action.Source, action.Destination);
        }
        Assert.False(File.Exists(file));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(folder, "note.txt")));
        Assert.Equal([folder], store.Items);
    }

    [Fact]
    public void AddTakesExistingItemsOnceAndTheRecordReloads()
    {
        using var temp = new TempFolder();
        var lower = temp.File("a.txt");
        var upper = temp.File("A.txt");
        var folder = temp.Folder("docs");
        var store = new ShelfStore(temp.Folder("data"));
        Assert.Equal(2, store.Add([lower, Path.Combine(temp.Path, "missing.txt"), upper, folder]));
        Assert.Equal(0, store.Add([lower]));

        var reloaded = new ShelfStore(store.DataDirectory);
        reloaded.Load();
        Assert.Equal([lower, folder], reloaded.Items);
    }

    [Fact]
    public void AddStopsAtSixty()
    {
        using var temp = new TempFolder();
        var files = Enumerable.Range(0, 61).Select(i => temp.File($"f{i}.txt")).ToArray();
        var store = new ShelfStore(temp.Folder("data"));
        Assert.Equal(60, store.Add(files));
        Assert.Equal(0, store.Add([files[60]]));
        Assert.DoesNotContain(files[60], store.Items);
    }

    [Fact]
    public void RemoveMoveReplaceAndClearAreSaved()
    {
        using var temp = new TempFolder();
        string a = temp.File("a"), b = temp.File("b"), c = temp.File("c"), edited = temp.File("a-edited");
        var store = new ShelfStore(temp.Folder("data"));
        store.Add([a, b, c]);
        ShelfStore Reloaded()
        {
            var again = new ShelfStore(store.DataDirectory);
            again.Load();
            return again;
        }

        store.Move(c, -5);
        Assert.Equal([c, a, b], Reloaded().Items);
        store.Move(c, 99);
        Assert.Equal([a, b, c], Reloaded().Items);
        store.Move(a, 1);
        Assert.Equal([b, a, c], Reloaded().Items);

        Assert.True(store.Replace(a.ToUpperInvariant(), edited));
        store.Remove(b);
        Assert.Equal([edited, c], Reloaded().Items);
        Assert.False(store.Replace(b, edited));

        store.Clear();
        Assert.Empty(Reloaded().Items);
    }

    [Fact]
    public void MovedFolderTakesTheCardsInsideItAlong()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("project");
        var inside = temp.File(Path.Combine("project", "sub", "plan.txt"));
        var other = temp.File("other.txt");
        var store = new ShelfStore(temp.Folder("data"));
        store.Add([folder, inside, other]);

        var destination = Path.Combine(temp.Path, "archive", "project");
        store.Moved(folder + Path.DirectorySeparatorChar, destination);
        Assert.Equal([Path.Combine(destination, "sub", "plan.txt"), other], store.Items);
    }

    [Fact]
    public void LoadDropsBlankRelativeAndDuplicateEntriesAndRefusesNull()
    {
        using var temp = new TempFolder();
        var data = temp.Folder("data");
        var absolute = Path.Combine(temp.Path, "x.txt");
        File.WriteAllText(Path.Combine(data, "clothesline.json"),
            System.Text.Json.JsonSerializer.Serialize(new[] { "", "  ", "relative/y.txt", absolute, absolute.ToUpperInvariant() }));
        var store = new ShelfStore(data);
        store.Load();
        Assert.Equal([absolute], store.Items);

        File.WriteAllText(Path.Combine(data, "clothesline.json"), "null");
        Assert.Throws<InvalidDataException>(() => new ShelfStore(data).Load());
    }

    [Fact]
    public void FileAndFolderMoveIntoAFolder()
    {
        using var temp = new TempFolder();
        var file = temp.File("report.txt", "r");
        var folder = temp.Folder("photos");
        temp.File(Path.Combine("photos", "cat.png"), "meow");
        var target = temp.Folder("target");

        var plans = FileTransfers.Plan([file, folder], target);
        Assert.Equal([false, true], plans.Select(p => p.Directory));
        foreach (var plan in plans) FileTransfers.Execute(plan, copy: false);
        Assert.False(File.Exists(file));
        Assert.False(Directory.Exists(folder));
        Assert.Equal("r", File.ReadAllText(Path.Combine(target, "report.txt")));
        Assert.Equal("meow", File.ReadAllText(Path.Combine(target, "photos", "cat.png")));
    }

    [Fact]
    public void FolderCopyIsWholeAndLeavesTheSource()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("album");
        temp.File(Path.Combine("album", "one.jpg"), "1");
        temp.File(Path.Combine("album", "deep", "two.jpg"), "2");
        temp.Folder(Path.Combine("album", "empty"));
        var target = temp.Folder("backup");

        FileTransfers.Execute(FileTransfers.Plan([folder], target).Single(), copy: true);
        Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "one.jpg")));
        Assert.Equal("1", File.ReadAllText(Path.Combine(target, "album", "one.jpg")));
        Assert.Equal("2", File.ReadAllText(Path.Combine(target, "album", "deep", "two.jpg")));
        Assert.True(Directory.Exists(Path.Combine(target, "album", "empty")));
        Assert.Equal(["album"], Directory.GetFileSystemEntries(target).Select(Path.GetFileName));
    }

    [Fact]
    public void PlanRefusesUnsafeDrops()
    {
        using var temp = new TempFolder();
        var file = temp.File("a.txt");
        var folder = temp.Folder("box");
        var child = temp.Folder(Path.Combine("box", "inner"));
        var inside = temp.File(Path.Combine("box", "b.txt"));
        var target = temp.Folder("target");
        temp.File(Path.Combine("target", "taken.txt"));
        var taken = temp.File("taken.txt");
        var twin = temp.File(Path.Combine("other", "a.txt"));
        var linked = Path.Combine(temp.Path, "link");
        Directory.CreateSymbolicLink(linked, target);

        Assert.Throws<IOException>(() => FileTransfers.Plan([taken], target));
        Assert.Throws<IOException>(() => FileTransfers.Plan([folder], folder));
        Assert.Throws<IOException>(() => FileTransfers.Plan([folder], child));
        Assert.Throws<IOException>(() => FileTransfers.Plan([folder, inside], target));
        Assert.Throws<IOException>(() => FileTransfers.Plan([file, twin], target));
        Assert.Throws<FileNotFoundException>(() => FileTransfers.Plan([Path.Combine(temp.Path, "gone.txt")], target));
        Assert.Throws<IOException>(() => FileTransfers.Plan([file], linked));
        Assert.Throws<DirectoryNotFoundException>(() => FileTransfers.Plan([file], Path.Combine(temp.Path, "nowhere")));
        Assert.True(File.Exists(file) && File.Exists(taken) && Directory.Exists(folder));
    }

    [Fact]
    public void SourceAlreadyInTheFolderIsLeftAlone()
    {
        using var temp = new TempFolder();
        var folder = temp.Folder("box");
        var file = temp.File(Path.Combine("box", "a.txt"), "same");
        var plan = FileTransfers.Plan([file], folder).Single();
        Assert.True(plan.NoOp);
        FileTransfers.Execute(plan, copy: true);
        Assert.Equal(["a.txt"], Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }
}
