/*
 * Creates a hidden, zero-size message window and turns its messages into events for the user's
 * lock hotkey, the fixed Ctrl+Alt+S capture hotkey, clipboard updates and session changes. Turning
 * the displays off follows a lock only after the system reports the session locked. Lock arms the
 * gate and a 10 second deadline, the session-lock message confirms the gate and starts an 800 ms
 * timer, and that timer's tick must consume the gate before broadcasting the monitor-power
 * command. Unlock, logoff, remote disconnect, the deadline or a failed lock call cancel this
 * chain, and the failures along it are reported through Notice.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WatchLock;

/// <summary>Owns the Windows WTS notification and the Windows SetHotKey implementations.</summary>
internal sealed class WindowsController : IDisposable
{
    private const uint SmtoErrorOnExit = 0x20;

    private readonly HwndSource source;
    private readonly DispatcherTimer sleepTimer;
    private readonly DispatcherTimer deadline;
    /// <summary>
    /// Whether session-change registration succeeded. Without it no lock confirmation can arrive,
    /// so Lock never arms the display-off chain.
    /// </summary>
    private readonly bool sessionNotifications;
    /// <summary>
    /// registered says whether the user hotkey is currently held, and active remembers which
    /// shortcut it was, even while suspended.
    /// </summary>
    private bool registered;
    private bool disposed;
    private Shortcut? active;
    private bool captureRegistered;
    private bool clipboardMonitoring;

    public event Action<string>? Notice;
    public event Action? HotkeyPressed;
    public event Action? ClipboardChanged;
    public event Action? CaptureRequested;

    public void RegisterCaptureShortcut()
    {
        captureRegistered = Native.RegisterHotKey(
            source.Handle, Native.CaptureHotKeyId, Native.Ctrl | Native.Alt | Native.ModNoRepeat, Native.VirtualKeyS);
        if (!captureRegistered)
            Notice?.Invoke("截图快捷键 Ctrl+Alt+S 被占用，可在托盘选择“截图并挂上”。");
    }

    public void MonitorClipboard(bool enabled)
    {
        // Calling with the current state does nothing. If adding the listener fails, monitoring
        // stays off and a notice explains why.
        if (clipboardMonitoring == enabled) return;
        if (enabled)
        {
            if (!Native.AddClipboardFormatListener(source.Handle))
            {
                Notice?.Invoke("无法监测剪贴板图片，可使用晾衣绳的粘贴按钮。");
                return;
            }
        }
        else
        {
            Native.RemoveClipboardFormatListener(source.Handle);
        }
        clipboardMonitoring = enabled;
    }

    private readonly LockGate gate = new();
    /// <summary>
    /// Alternates between 100 and 101 so a new hotkey can be registered before the old one is
    /// released.
    /// </summary>
    private int hotkeyId = 100;

    public WindowsController()
    {
        source = new HwndSource(new HwndSourceParameters("WatchLock.MessageWindow")
        {
            Width = 0,
            Height = 0,
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
        });
        source.AddHook(HandleMessage);
        sessionNotifications = Native.WTSRegisterSessionNotification(source.Handle, Native.NotifyCurrentSession);
        sleepTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        sleepTimer.Tick += (_, _) =>
        {
            sleepTimer.Stop();
            // The display-off broadcast is sent only when gate.Consume() returns true. A zero
            // result from SendMessageTimeout means it failed or timed out after 200 ms, and that
            // is reported.
            if (gate.Consume() &&
                Native.SendMessageTimeout(new nint(Native.HwndBroadcast), Native.WmSysCommand, Native.ScMonitorPower, 2,
                    Native.SmtoAbortIfHung | SmtoErrorOnExit, 200, out _) == 0)
            {
                Notice?.Invoke("熄屏请求未获系统确认；请反馈你的 Windows 版本和显示器连接方式。");
            }
        };
        deadline = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        deadline.Tick += (_, _) =>
        {
            // No lock confirmation within 10 seconds abandons display-off for this request, while
            // the lock itself is left alone.
            deadline.Stop();
            gate.Cancel();
            sleepTimer.Stop();
            Notice?.Invoke("已发送锁屏请求，但未收到锁屏回执；没有继续熄屏。");
        };
    }

    public bool SetHotkey(Shortcut value, out string error)
    {
        error = value.Validate();
        if (error is not null) return false;
        // Re-registering the same active shortcut is skipped. After SuspendHotkey, registered is
        // false, so the same value is registered again.
        if (registered && value == active) return true;

        // The new combination takes the spare id and is registered first, so a failure leaves the
        // existing hotkey working. With the current id at 100, the candidate is 101, and 100 is
        // released only after success.
        var candidate = hotkeyId == 100 ? 101 : 100;
        var ok = Native.RegisterHotKey(source.Handle, candidate, value.Modifiers | Native.ModNoRepeat, value.Key);
        if (!ok)
        {
            error = $"快捷键可能已被占用，请换一个。（系统代码 {Marshal.GetLastWin32Error()}）";
            return false;
        }
        if (registered) Native.UnregisterHotKey(source.Handle, hotkeyId);
        hotkeyId = candidate;
        registered = true;
        active = value;
        return true;
    }

    public void SuspendHotkey()
    {
        if (registered) Native.UnregisterHotKey(source.Handle, hotkeyId);
        registered = false;
    }

    public void Lock(bool turnOffDisplay)
    {
        // A second lock while one is awaiting confirmation is ignored.
        if (gate.Pending) return;
        if (turnOffDisplay && sessionNotifications)
        {
            // The gate is armed before LockWorkStation so that a session-lock message arriving
            // right away finds the request pending.
            gate.Request();
            deadline.Start();
        }
        if (!Native.LockWorkStation())
        {
            gate.Cancel();
            deadline.Stop();
            Notice?.Invoke("无法发起锁屏：" + new Win32Exception(Marshal.GetLastWin32Error()).Message);
            return;
        }
        // Without session notifications the lock still happens, but the display is deliberately
        // left on.
        if (turnOffDisplay && !sessionNotifications)
        {
            Notice?.Invoke("已发送锁屏请求；无法订阅系统锁屏回执，因此未继续熄屏。");
        }
    }

    private nint HandleMessage(nint window, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (message == Native.WmClipboardUpdate && clipboardMonitoring)
            ClipboardChanged?.Invoke();

        // Both hotkeys arrive as WmHotKey and are told apart by the id in wParam. Each event fires
        // only while its registration is held.
        if (message == Native.WmHotKey && captureRegistered && wParam.ToInt32() == Native.CaptureHotKeyId)
        {
            handled = true;
            CaptureRequested?.Invoke();
        }

        if (message == Native.WmHotKey && registered && wParam.ToInt32() == hotkeyId)
        {
            handled = true;
            HotkeyPressed?.Invoke();
        }
        if (message == Native.WmWtsSessionChange)
        {
            // Only a lock the gate confirms as requested starts the display-off timer, so locks
            // started elsewhere leave the display alone.
            if (wParam.ToInt32() == Native.NotifySessionLock && gate.ConfirmLock())
            {
                deadline.Stop();
                sleepTimer.Start();
            }
            if (wParam.ToInt32() is Native.NotifySessionUnlock or Native.NotifyRemoteDisconnect
                or Native.NotifySessionLogoff)
            {
                gate.Cancel();
                deadline.Stop();
                sleepTimer.Stop();
            }
        }
        // Returns 0 for every message. Only the hotkey branches set handled.
        return 0;
    }

    public void Dispose()
    {
        // Dispose can be called more than once. Timers, hotkeys, the clipboard listener and
        // session notifications are all released before the hook is removed and the window handle
        // is destroyed.
        if (disposed) return;
        disposed = true;
        gate.Cancel();
        sleepTimer.Stop();
        deadline.Stop();
        SuspendHotkey();
        if (clipboardMonitoring) Native.RemoveClipboardFormatListener(source.Handle);
        if (captureRegistered) Native.UnregisterHotKey(source.Handle, Native.CaptureHotKeyId);
        if (sessionNotifications) Native.WTSUnRegisterSessionNotification(source.Handle);
        source.RemoveHook(HandleMessage);
        source.Dispose();
    }
}
