/*
 * Turns per-user autostart on or off by writing or deleting a named value under the current user's
 * Run key. The value is the quoted executable path followed by --background. Enabled is true only
 * when the stored string matches that command, ignoring case, so an entry for another path reads
 * as off.
 */
using Microsoft.Win32;

namespace WatchLock;

/// <summary>Per-user startup registration; requires no administrator rights.</summary>
internal static class StartupRegistration
{
    private const string Path = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "WatchLockWindows";
    private static string Command =>
        "\"" + (Environment.ProcessPath
            ?? throw new InvalidOperationException("无法读取程序路径。")) + "\" --background";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Path);
            return string.Equals(key?.GetValue(Name) as string, Command,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Path, true);
        if (enabled)
        {
            key.SetValue(Name, Command, RegistryValueKind.String);
        }
        else
        {
            key.DeleteValue(Name, throwOnMissingValue: false);
        }
    }
}
