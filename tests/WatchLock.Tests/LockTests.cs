using Xunit;

namespace WatchLock.Tests;

/// <summary>The lock hotkey, its settings file, and the lock-then-display-off gate.</summary>
public class LockTests
{
    const uint Alt = 0x1, Ctrl = 0x2, Shift = 0x4, Win = 0x8;

    [Fact]
    public void ChangedHotkeyIsSavedAndLoadedBack()
    {
        using var folder = new TempFolder();
        var store = new SettingsStore(folder.Path);
        var defaults = store.Load(out var firstWarning);
        Assert.Null(firstWarning);
        Assert.Equal(Shortcut.Default, defaults.Hotkey);

        store.Save(defaults with { Hotkey = new Shortcut(0x4B, Ctrl | Shift), CaptureClipboardImages = true });
        var loaded = new SettingsStore(folder.Path).Load(out var warning);
        Assert.Null(warning);
        Assert.Equal(new Shortcut(0x4B, Ctrl | Shift), loaded.Hotkey);
        Assert.True(loaded.CaptureClipboardImages);
    }

    [Theory]
    [InlineData("""{"Hotkey":{"Key":123,"Modifiers":0},"ClotheslineEnabled":false}""")]
    [InlineData("""{"Hotkey":""")]
    [InlineData("""{"Hotkey":null}""")]
    public void UnusableSettingsFileGivesDefaultsAndIsLeftAlone(string text)
    {
        using var folder = new TempFolder();
        var store = new SettingsStore(folder.Path);
        File.WriteAllText(store.FilePath, text);
        var loaded = store.Load(out var warning);
        Assert.Equal(new Preferences(), loaded);
        Assert.NotNull(warning);
        Assert.Equal(text, File.ReadAllText(store.FilePath));
    }

    [Fact]
    public void SaveRefusesAnInvalidHotkeyAndWritesNothing()
    {
        using var folder = new TempFolder();
        var store = new SettingsStore(folder.Path);
        Assert.Throws<ArgumentException>(() => store.Save(new Preferences { Hotkey = new Shortcut(0x4C, 0) }));
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder.Path));
    }

    [Theory]
    [InlineData(0x4Cu, Ctrl | Win)]   // Win key is left to Windows
    [InlineData(0x7Bu, Ctrl)]         // F12
    [InlineData(0x20u, Ctrl | Alt)]   // Space: no letter, digit or F-key
    [InlineData(0x4Cu, Shift)]        // a letter needs Ctrl or Alt
    public void ValidateRefuses(uint key, uint modifiers)
    {
        Assert.NotNull(new Shortcut(key, modifiers).Validate());
    }

    [Fact]
    public void ValidateAcceptsFunctionKeysAloneAndCtrlAltLetters()
    {
        Assert.Null(new Shortcut(0x74, 0).Validate());
        Assert.Null(Shortcut.Default.Validate());
        Assert.Null(new Shortcut(0x87, Shift).Validate());
        Assert.Equal("Ctrl + Alt + L", Shortcut.Default.Label);
        Assert.Equal("F2", new Shortcut(0x71, 0).Label);
        Assert.Equal("Alt + Shift + 7", new Shortcut(0x37, Alt | Shift).Label);
    }

    [Fact]
    public void DisplayTurnsOffOnceAfterAConfirmedLock()
    {
        var gate = new LockGate();
        gate.Request();
        Assert.True(gate.ConfirmLock());
        Assert.True(gate.Consume());
        Assert.False(gate.Consume());
        Assert.False(gate.Pending);
    }

    [Fact]
    public void LockWithoutARequestOrAfterCancelLeavesTheDisplayOn()
    {
        var gate = new LockGate();
        Assert.False(gate.ConfirmLock());
        Assert.False(gate.Consume());
        gate.Request();
        gate.Cancel();
        Assert.False(gate.Pending);
        Assert.False(gate.ConfirmLock());
        Assert.False(gate.Consume());
        gate.Request();
        Assert.False(gate.Consume());
    }
}
