/*
 * Runs a single-instance tray app. Startup takes a per-session mutex, loads preferences, and wires
 * the Windows controller, the clothesline shelf and licensing into one tray context menu, then
 * schedules update checks. The preferences field is replaced only after the store saves
 * successfully. ApplyShelfPreferences then pushes it, gated by license entitlement, into the
 * clothesline, the clipboard monitor and the menu check marks. Shelf actions from the menu, the
 * tray and the capture shortcut pass through EnsureShelf, which may open the activation window or
 * switch the shelf on. Notices and unhandled exceptions go to a size-rotated log in the local data
 * folder.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace WatchLock;

internal sealed class App : System.Windows.Application
{
    /// <summary>
    /// Kept for the whole run so a second launch in the same session sees owner false; it is
    /// disposed in OnExit.
    /// </summary>
    private Mutex? mutex;
    /// <summary>
    /// Starts as defaults so later code always has a value. It is replaced by Load and afterwards
    /// only after a successful store.Save.
    /// </summary>
    private Preferences preferences = new();
    /// <summary>
    /// Its DirectoryPath is also handed to Clothesline, Licensing and Updater, and it holds
    /// app.log.
    /// </summary>
    private readonly SettingsStore store = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WatchLockWindows"));
    private WindowsController? controller;
    private WinForms.NotifyIcon? tray;
    private Icon? icon;
    private SettingsWindow? settingsWindow;
    private Clothesline? clothesline;
    private WinForms.ToolStripMenuItem? shelfToggle, imageToggle;
    private Updater? updater;
    private DispatcherTimer? updateTimer;
    /// <summary>
    /// Stops CheckForUpdates runs from the timer and the menu from overlapping; the finally block
    /// resets it.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Last version offered in this run, so automatic checks do not ask twice about the same
    /// version.
    /// </summary>
    private string? promptedVersion;
    private Licensing? licensing;
    private ActivationWindow? activationWindow;
    private WinForms.ToolStripMenuItem? licenseItem;
    /// <summary>
    /// Makes the expiry prompt appear at most once per run, even if Changed fires repeatedly while
    /// the state stays Expired.
    /// </summary>
    private bool expiryShown;

    [STAThread]
    public static void Main()
    {
        // The app lives in the tray with no main window, so it must only end through explicit
        // Shutdown calls.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Logs the exception and marks it handled so the tray app keeps running, then tells the
        // user where the log is.
        app.DispatcherUnhandledException += (_, e) =>
        {
            app.Log(e.Exception);
            e.Handled = true;
            MessageBox.Show("发生错误。日志保存在本机的 %LOCALAPPDATA%\\WatchLockWindows\\app.log。", "Watch Lock");
        };
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The Local\ prefix scopes the mutex to the current session; a second instance gets owner
        // false, tells the user to use the tray, and exits.
        mutex = new Mutex(true, @"Local\WatchLock.Windows.Test", out var owner);
        if (!owner)
        {
            MessageBox.Show("Watch Lock 已在运行，请在右下角托盘中打开设置。", "Watch Lock");
            Shutdown();
            return;
        }

        // Load does not throw for unreadable or invalid settings. It returns defaults plus a
        // warning, and a warning later forces the settings window open.
        preferences = store.Load(out var warning);
        controller = new WindowsController();
        controller.HotkeyPressed += () => controller.Lock(turnOffDisplay: true);
        controller.Notice += Notice;

        clothesline = new Clothesline(store.DirectoryPath, Notice);
        // Clipboard changes go straight to the clothesline; whether it acts on them is decided by
        // Configure in ApplyShelfPreferences.
        controller.ClipboardChanged += () => clothesline.ClipboardChanged();
        controller.CaptureRequested += CaptureToShelf;

        // The null-forgiving ! assumes the icon is embedded under exactly this manifest name; the
        // stream is disposed when OnStartup returns.
        using var iconStream = typeof(App).Assembly.GetManifestResourceStream("WatchLock.AppIcon.ico")!;
        icon = new Icon(iconStream);

        licensing = new Licensing(store.DirectoryPath);
        var menu = new WinForms.ContextMenuStrip();
        licenseItem = new WinForms.ToolStripMenuItem("授权信息…");
        licenseItem.Click += (_, _) => ShowActivation();
        menu.Items.Add(licenseItem);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // Re-reads the license state and StatusText each time the menu opens, so the label is
        // current without a timer.
        menu.Opening += (_, _) => UpdateLicenseItem();
        menu.Items.Add("截图并挂上（Ctrl+Alt+S）", null, (_, _) => CaptureToShelf());
        menu.Items.Add("显示晾衣绳", null, (_, _) => RevealShelf());
        // Adding files and pasting go through EnsureShelf as well, which can switch the shelf on
        // as a side effect.
        menu.Items.Add("挂上文件…", null, (_, _) =>
        {
            if (EnsureShelf())
                clothesline.AddFilesDialog();
        });
        menu.Items.Add("挂上剪贴板图片 / 文件", null, (_, _) =>
        {
            if (EnsureShelf())
                clothesline.Paste();
        });
        shelfToggle = new WinForms.ToolStripMenuItem("启用晾衣绳")
        {
            Checked = preferences.ClotheslineEnabled,
            CheckOnClick = true,
        };
        // CheckOnClick has already flipped Checked when Click runs, so the new value is read from
        // the item. If saving fails, ApplyShelfPreferences resets the mark to the stored value.
        shelfToggle.Click += (_, _) => SaveShelfPreferences(preferences with { ClotheslineEnabled = shelfToggle.Checked });
        imageToggle = new WinForms.ToolStripMenuItem("自动挂剪贴板图片（含截图）")
        {
            Checked = preferences.CaptureClipboardImages,
            CheckOnClick = true,
        };
        imageToggle.Click += (_, _) => SaveShelfPreferences(preferences with { CaptureClipboardImages = imageToggle.Checked });
        menu.Items.Add(shelfToggle);
        menu.Items.Add(imageToggle);
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("锁屏并熄屏", null, (_, _) => controller.Lock(true));
        menu.Items.Add("仅锁屏", null, (_, _) => controller.Lock(false));
        menu.Items.Add(new WinForms.ToolStripSeparator());
        menu.Items.Add("设置…", null, (_, _) => ShowSettings());
        menu.Items.Add("打开本地数据文件夹", null, (_, _) =>
        {
            Directory.CreateDirectory(store.DirectoryPath);
            Process.Start(new ProcessStartInfo(store.DirectoryPath) { UseShellExecute = true });
        });
        menu.Items.Add(new WinForms.ToolStripSeparator());
        // When Updater.Available is false this item is disabled and the update timer below is
        // never started.
        var updateItem = new WinForms.ToolStripMenuItem($"检查更新…（当前 {Updater.CurrentLabel}）")
        {
            Enabled = Updater.Available,
        };
        // The task is discarded because CheckForUpdates catches and logs its own exceptions.
        updateItem.Click += (_, _) => _ = CheckForUpdates(true);
        menu.Items.Add(updateItem);
        menu.Items.Add("退出 Watch Lock", null, (_, _) => Shutdown());
        tray = new WinForms.NotifyIcon
        {
            Icon = icon,
            Visible = true,
            ContextMenuStrip = menu,
        };
        tray.DoubleClick += (_, _) => RevealShelf();
        UpdateTray();
        // Handlers are attached before Start so events raised during Start reach them.
        licensing.Changed += OnLicenseChanged;
        licensing.Problem += message => ShowActivation(message);
        licensing.Start();

        ApplyShelfPreferences();
        updater = new Updater(store.DirectoryPath);
        // The first check runs 30 seconds after launch. That first Tick stretches the interval to
        // 24 hours, so later checks run daily.
        updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        updateTimer.Tick += (_, _) =>
        {
            updateTimer.Interval = TimeSpan.FromHours(24);
            _ = CheckForUpdates();
        };
        if (Updater.Available)
            updateTimer.Start();

        var hotkeyRegistered = controller.SetHotkey(preferences.Hotkey, out var hotkeyWarning);
        controller.RegisterCaptureShortcut();
        // Settings open unless launched with --background. They also open despite that flag when
        // the hotkey could not be registered or settings could not be read, so the user sees the
        // problem.
        if (!e.Args.Contains("--background") || !hotkeyRegistered || warning is not null)
            ShowSettings();
        if (warning is not null)
            Notice(warning);
        if (!hotkeyRegistered)
            Notice(hotkeyWarning!);

        // --updated marks a relaunch after an install. The user is told the new version, and the
        // uninstall entry's DisplayVersion under the current user is refreshed, with any registry
        // error ignored.
        if (e.Args.Contains("--updated"))
        {
            Notice("已更新到 " + Updater.CurrentLabel);
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WatchLock", true);
                key?.SetValue("DisplayVersion", Updater.CurrentLabel);
            }
            catch { }
        }
    }

    private void OnLicenseChanged()
    {
        // 授权状态变化（含试用到期）时同步菜单、偏好门控和提示。
        UpdateLicenseItem();
        ApplyShelfPreferences();
        // expiryShown keeps repeated Changed events in the Expired state from reopening this
        // prompt.
        if (licensing?.State == LicenseState.Expired && !expiryShown)
        {
            expiryShown = true;
            ShowActivation("试用已结束。锁屏和关闭显示器继续免费；晾衣绳需要激活码。");
        }
    }

    private void UpdateLicenseItem()
    {
        if (licenseItem is null || licensing is null) return;
        licenseItem.Text = licensing.State == LicenseState.Licensed
            ? "授权信息…（已激活）"
            : licensing.StatusText;
    }

    private void ShowActivation(string? message = null)
    {
        if (licensing is null) return;
        // One activation window is reused; Closed clears the field so the next call builds a fresh
        // one.
        if (activationWindow is null)
        {
            activationWindow = new ActivationWindow(licensing);
            activationWindow.Closed += (_, _) => activationWindow = null;
        }
        if (message is not null)
            activationWindow.ShowMessage(message);
        activationWindow.Show();
        // A minimized window is restored before Activate so it actually comes to the front.
        if (activationWindow.WindowState == WindowState.Minimized)
            activationWindow.WindowState = WindowState.Normal;
        activationWindow.Activate();
    }

    private async Task CheckForUpdates(bool userInitiated = false)
    {
        if (updater is null || updating)
            return;
        updating = true;
        try
        {
            var offer = await updater.Check();
            if (offer is null)
            {
                if (userInitiated)
                    MessageBox.Show("已是最新版本（" + Updater.CurrentLabel + "）。", "Watch Lock");
                return;
            }
            // Automatic checks return silently for a version already offered in this run, while
            // manual checks always prompt. Example: the timer offers version X, the user declines,
            // and the next day's timer skips X, but the menu item still asks.
            if (!userInitiated && promptedVersion == offer.Manifest.Version)
                return;
            promptedVersion = offer.Manifest.Version;
            var notes = string.IsNullOrWhiteSpace(offer.Manifest.Notes)
                ? "" : "\n\n" + offer.Manifest.Notes.Trim();
            var answer = MessageBox.Show(
                $"发现新版本 {offer.Manifest.Version}（当前 {Updater.CurrentLabel}）。{notes}\n\n现在下载并更新吗？完成后会自动重新打开。",
                "Watch Lock 更新",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (answer != MessageBoxResult.Yes)
                return;

            Notice("正在下载更新，完成后 Watch Lock 会自动重新打开。");
            // Progress is cut to 60 characters because NotifyIcon tooltip text has a length limit;
            // UpdateTray in finally restores the normal tooltip.
            var problem = await updater.Install(offer, new Progress<string>(text =>
            {
                if (tray is not null)
                    tray.Text = text.Length > 60 ? text[..60] : text;
            }));
            if (problem is not null)
            {
                MessageBox.Show(problem, "Watch Lock 更新");
                return;
            }
            // A successful install ends this instance, and OnExit releases the mutex so a
            // relaunched copy can take it.
            Shutdown();
        }
        catch (Exception e)
        {
            Log(e);
            // Errors from automatic checks are only logged, so a background failure never pops up
            // a dialog.
            if (userInitiated)
                MessageBox.Show(e.Message, "Watch Lock 更新");
        }
        finally
        {
            updating = false;
            UpdateTray();
        }
    }

    private void UpdateTray()
    {
        if (tray is not null)
            tray.Text = "Watch Lock · " + preferences.Hotkey.Label;
    }

    private void ShowSettings()
    {
        if (controller is null)
            return;
        if (settingsWindow is null)
        {
            // The window gets callbacks instead of the controller. Save validates and persists,
            // while SuspendHotkey and RestoreHotkey let it release the global hotkey and
            // re-register it.
            settingsWindow = new SettingsWindow(
                preferences.Hotkey,
                StartupRegistration.Enabled,
                () => controller.Lock(turnOffDisplay: true),
                Save,
                controller.SuspendHotkey,
                RestoreHotkey,
                RevealShelf,
                CaptureToShelf);
            settingsWindow.Closed += (_, _) => settingsWindow = null;
        }
        settingsWindow.Show();
        if (settingsWindow.WindowState == WindowState.Minimized)
            settingsWindow.WindowState = WindowState.Normal;
        settingsWindow.Activate();
    }

    /// <summary>
    /// Re-registers the saved hotkey, not any unsaved choice in the window, and reports a failure
    /// as a notice.
    /// </summary>
    private void RestoreHotkey()
    {
        if (controller is not null && !controller.SetHotkey(preferences.Hotkey, out var error))
            Notice(error!);
    }

    /// <summary>
    /// Returns null on success or an error text for the window. Order: register the new hotkey,
    /// read and then change startup, and write settings. Any later failure re-registers the old
    /// hotkey and tries to restore startup, so the preferences field changes only when every step
    /// succeeded.
    /// </summary>
    private string? Save(Shortcut shortcut, bool startup)
    {
        if (controller is null) return "程序正在退出。";
        if (!controller.SetHotkey(shortcut, out var error))
            return error ?? "无法注册快捷键。";

        var old = preferences;
        bool startupBefore;
        try
        {
            startupBefore = StartupRegistration.Enabled;
        }
        catch (Exception e)
        {
            // Startup state could not be read, so nothing else has changed yet; only the hotkey
            // needs putting back.
            controller.SetHotkey(old.Hotkey, out _);
            Log(e);
            return "无法读取开机启动设置，未保存。";
        }
        try
        {
            StartupRegistration.Set(startup);
            var next = preferences with { Hotkey = shortcut };
            store.Save(next);
            // Assigned only after store.Save returns, so a failed write leaves the in-memory
            // preferences matching the file.
            preferences = next;
            UpdateTray();
            return null;
        }
        catch (Exception e)
        {
            Log(e);
            controller.SetHotkey(old.Hotkey, out _);
            try
            {
                StartupRegistration.Set(startupBefore);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
            return "保存失败，请检查文件权限或安全软件限制；原快捷键已尝试恢复。";
        }
    }

    private void Notice(string message)
    {
        // Notices are logged as exception entries so they share the log's format. They also appear
        // as an error status in an open settings window and as a balloon with a 5000 ms timeout.
        Log(new InvalidOperationException(message));
        settingsWindow?.SetStatus(message, error: true);
        if (tray is not null)
        {
            tray.BalloonTipTitle = "Watch Lock";
            tray.BalloonTipText = message;
            tray.ShowBalloonTip(5000);
        }
    }

    /// <summary>
    /// Returns whether the write succeeded. On failure the field is left unchanged, and reapplying
    /// resets the menu check marks to the stored values.
    /// </summary>
    private bool SaveShelfPreferences(Preferences next)
    {
        try
        {
            store.Save(next);
            preferences = next;
            ApplyShelfPreferences();
            return true;
        }
        catch (Exception e)
        {
            Log(e);
            Notice("晾衣绳设置未保存。");
            ApplyShelfPreferences();
            return false;
        }
    }

    private void ApplyShelfPreferences()
    {
        // Before licensing exists the shelf counts as entitled. Clipboard monitoring needs the
        // shelf enabled, entitled and image capture on. Example: with both enabled but the trial
        // expired, monitoring stays off while both menu items still show checked.
        var entitled = licensing?.Entitled ?? true;
        clothesline?.Configure(preferences.ClotheslineEnabled && entitled,
            preferences.CaptureClipboardImages);
        controller?.MonitorClipboard(preferences.ClotheslineEnabled && entitled
            && preferences.CaptureClipboardImages);
        if (shelfToggle is not null)
            shelfToggle.Checked = preferences.ClotheslineEnabled;
        if (imageToggle is not null)
        {
            imageToggle.Checked = preferences.CaptureClipboardImages;
            // The image option is greyed out whenever the shelf itself is off.
            imageToggle.Enabled = preferences.ClotheslineEnabled;
        }
    }

    /// <summary>试用到期时弹出激活窗口并返回 false；否则确保晾衣绳已启用，返回是否可用。</summary>
    private bool EnsureShelf()
    {
        if (licensing is not null && !licensing.Entitled)
        {
            ShowActivation("试用已结束，晾衣绳需要激活码。锁屏和关闭显示器继续免费。");
            return false;
        }
        // A shelf action while the shelf is off turns it on and saves that; if the save fails, the
        // action is refused.
        if (!preferences.ClotheslineEnabled)
            return SaveShelfPreferences(preferences with { ClotheslineEnabled = true });
        return true;
    }

    private void RevealShelf()
    {
        if (EnsureShelf())
            clothesline?.Reveal();
    }

    private void CaptureToShelf()
    {
        if (EnsureShelf())
            clothesline?.Capture();
    }

    private void Log(Exception e)
    {
        try
        {
            Directory.CreateDirectory(store.DirectoryPath);
            var path = Path.Combine(store.DirectoryPath, "app.log");
            // Above 256 KiB the log moves to app.log.previous, replacing the older copy, so at
            // most two files are kept.
            if (File.Exists(path) && new FileInfo(path).Length > 256 * 1024)
                File.Move(path, path + ".previous", overwrite: true);
            // Round-trip "O" timestamps followed by the full exception text, one entry per append.
            File.AppendAllText(path, $"{DateTimeOffset.Now:O} {e}\n");
        }
        catch
        {
            // Error reporting must never create another failure path.
        }
    }

    /// <summary>
    /// Periodic work and licensing are stopped before the objects are disposed; the mutex goes
    /// last, then the base handler runs.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        updateTimer?.Stop();
        licensing?.Stop();
        clothesline?.Dispose();
        controller?.Dispose();
        tray?.Dispose();
        icon?.Dispose();
        mutex?.Dispose();
        base.OnExit(e);
    }
}
