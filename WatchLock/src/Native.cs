using System.Runtime.InteropServices;
using System.Text;

namespace WatchLock;

/// <summary>The Win32 calls and constants the tray program uses.</summary>
internal static class Native
{
    /// <summary>RegisterHotKey modifier bits (the same bits Shortcut stores).</summary>
    internal const uint Alt = 0x1, Ctrl = 0x2, Shift = 0x4, WinKey = 0x8, ModNoRepeat = 0x4000;
    /// <summary>Apart from 100 and 101, between which the lock hotkey alternates.</summary>
    internal const int CaptureHotKeyId = 200;
    /// <summary>
    /// Windows virtual-key codes for letters equal their uppercase ASCII codes, so 0x53 is S.
    /// </summary>
    internal const uint VirtualKeyS = 0x53;

    /// <summary>
    /// Index for GetWindowLong and SetWindowLong. FallWindow and RopeWindow keep their own copies
    /// of these values.
    /// </summary>
    internal const int GWL_EXSTYLE = -20;
    internal const int WS_EX_NOACTIVATE = 0x08000000, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;

    /// <summary>
    /// With WM_SYSCOMMAND and SC_MONITORPOWER this addresses every top-level window.
    /// SMTO_ABORTIFHUNG keeps one hung window from stalling the caller.
    /// </summary>
    internal const int HwndBroadcast = 0xFFFF;
    internal const uint WmSysCommand = 0x0112;
    internal const int ScMonitorPower = 0xF170;
    internal const uint SmtoAbortIfHung = 0x2;

    internal const int WmHotKey = 0x0312, WmClipboardUpdate = 0x031D, WmWtsSessionChange = 0x02B1;
    /// <summary>NOTIFY_FOR_THIS_SESSION.</summary>
    internal const int NotifyCurrentSession = 0;
    internal const int NotifyRemoteDisconnect = 0x4, NotifySessionLogoff = 0x6, NotifySessionLock = 0x7, NotifySessionUnlock = 0x8;

    /// <summary>
    /// Field order must match the Win32 RECT, which sequential layout keeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rect
    {
        /// <summary>
        /// Right and Bottom are exclusive, so the width is Right − Left.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    internal static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll")]
    internal static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetWindowRect(nint window, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern int GetClassName(nint window, StringBuilder name, int capacity);

    [DllImport("user32.dll")]
    internal static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool SetWindowPos(nint window, nint insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// The W entry points. On 64-bit these 32-bit calls still cover the extended-style bits used
    /// here.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    internal static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    internal static extern int SetWindowLong(nint window, int index, int value);

    /// <summary>
    /// SetLastError is on, so Marshal.GetLastWin32Error can tell why a hotkey was refused, for
    /// example when another program owns the combination.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool AddClipboardFormatListener(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool RemoveClipboardFormatListener(nint window);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WTSRegisterSessionNotification(nint window, int flags);

    [DllImport("wtsapi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool WTSUnRegisterSessionNotification(nint window);

    /// <summary>
    /// A zero return means the call failed or timed out.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    internal static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam,
        uint flags, uint timeout, out nint result);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool LockWorkStation();
}
