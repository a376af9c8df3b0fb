using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Install and update through the installer's own steps, with the real embedded payload. Each test
/// removes the uninstall entry and its folders afterwards.
/// </summary>
public sealed class SetupTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

    sealed class Recorder : IProgress<int>
    {
        internal readonly List<int> Values = new();
        public void Report(int value) => Values.Add(value);
    }

    static RegistryKey Entry() => Registry.CurrentUser.OpenSubKey(Setup.UninstallKey);

    string Install(string name)
    {
        var folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        var progress = new Recorder();
        Setup.Extract(folder, progress);
        Assert.Equal(100, progress.Values.Last());
        Assert.Equal(progress.Values.OrderBy(v => v), progress.Values);
        Setup.Register(folder, desktop: false);
        return folder;
    }

    [Fact]
    public void InstallIntoANewFolderPutsTheProgramThereAndRegistersIt()
    {
        var folder = Install("Watch Lock");
        Assert.True(File.Exists(Path.Combine(folder, "WatchLock.exe")));
        Assert.True(File.Exists(Path.Combine(folder, "WatchLock.dll")));
        Assert.False(Directory.Exists(Path.Combine(folder, "payload")));

        using var key = Entry();
        Assert.Equal("Watch Lock", key.GetValue("DisplayName"));
        Assert.Equal(Setup.Version, key.GetValue("DisplayVersion"));
        Assert.Matches(@"^\d+\.\d+\.\d+$", Setup.Version);
        Assert.Equal(folder, key.GetValue("InstallLocation"));
        Assert.Contains("\"" + Path.Combine(folder, "uninstall.ps1") + "\"", (string)key.GetValue("UninstallString"));
        var bytes = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        Assert.Equal((int)(bytes / 1024), key.GetValue("EstimatedSize"));

        var script = File.ReadAllBytes(Path.Combine(folder, "uninstall.ps1"));
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, script.Take(3));
        Assert.Contains("$dir = '" + folder + "'", Encoding.UTF8.GetString(script));
    }

    [Fact]
    public void ApostropheInTheFolderIsDoubledInTheUninstallScript()
    {
        var folder = Install("O'Neil Apps");
        var script = File.ReadAllText(Path.Combine(folder, "uninstall.ps1"));
        Assert.Contains("$dir = '" + folder.Replace("'", "''") + "'", script);
    }

    [Fact]
    public void UninstallFromAFolderWithOtherFilesRemovesOnlyTheInstalledOnes()
    {
        var folder = Install("Documents");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "mine");
        var script = File.ReadAllText(Path.Combine(folder, "uninstall.ps1"));
        foreach (var name in Directory.GetFiles(folder).Select(Path.GetFileName).Except(new[] { "notes.txt", "uninstall.ps1" }))
            Assert.Contains("Remove-Item -LiteralPath (Join-Path $dir '" + name + "')", script);
        Assert.DoesNotContain("notes.txt", script);
        Assert.DoesNotContain("rmdir /s", script);
    }

    [Fact]
    public void UpdateGoesBackIntoTheInstalledFolder()
    {
        var folder = Install("Apps");
        Assert.True(Setup.AlreadyInstalled());
        Assert.Equal(folder, Setup.DefaultFolder());
    }

    [Fact]
    public void WithoutAnInstallLocationTheDefaultFolderIsUsed()
    {
        var standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Watch Lock");
        Assert.False(Setup.AlreadyInstalled());
        Assert.Equal(standard, Setup.DefaultFolder());

        using (var key = Registry.CurrentUser.CreateSubKey(Setup.UninstallKey))
            key.SetValue("InstallLocation", "");
        Assert.True(Setup.AlreadyInstalled());
        Assert.Equal(standard, Setup.DefaultFolder());
    }

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Setup.UninstallKey, false);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }
}
