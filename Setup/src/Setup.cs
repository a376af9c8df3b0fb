/*
 * Installs the embedded payload.zip for the current user only, without elevation. SetupForm
 * collects a folder and two options, and its Install handler then stops any copy running from that
 * folder, unpacks the archive, and creates the Start menu and optional desktop shortcuts. Last,
 * Register writes an uninstall entry under HKCU, and that entry's InstallLocation feeds back into
 * DefaultFolder and AlreadyInstalled, so a later run proposes the same folder as an update.
 * Register must follow Extract, because it measures the extracted files and writes uninstall.ps1
 * into the folder. The generated script deletes only the files listed in the same archive.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Watch Lock 安装向导：单个 exe，点一下安装到当前用户目录（无需管理员权限）。
/// </summary>
internal static class Setup
{
    /// <summary>
    /// AppName is the display name and the publisher, and it is also the subfolder appended to both
    /// the default path and any browsed folder.
    /// </summary>
    internal const string AppName = "Watch Lock";
    /// <summary>
    /// The key lives under the current user; its mere existence marks an installation, and the
    /// generated script deletes this same path.
    /// </summary>
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WatchLock";

    /// <summary>
    /// WinForms and its dialogs need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }

    /// <summary>
    /// Falls back to an empty string when the attribute is absent, so the subtitle and
    /// DisplayVersion then carry no version.
    /// </summary>
    internal static string Version =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    internal static string DefaultFolder()
    {
        // 已装过就装回原来的位置，便于覆盖更新。
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            // An empty InstallLocation is treated like a missing one.
            if (key?.GetValue("InstallLocation") is string existing && existing.Length > 0) return existing;
        }
        catch { }
        // Any registry error is swallowed and lands here, giving a path such as
        // %LOCALAPPDATA%\Programs\Watch Lock.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", AppName);
    }

    internal static bool AlreadyInstalled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            // Only the key's presence is tested, not whether files remain in the folder; a
            // registry error reads as not installed.
            return key is not null;
        }
        catch { return false; }
    }

    /// <summary>把内嵌的 payload.zip 解压到目标目录（按相对路径逐个覆盖）。</summary>
    internal static void Extract(string target, IProgress<int> progress)
    {
        // A missing resource throws InvalidDataException, which the form reports through its
        // general catch.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")
            ?? throw new InvalidDataException("安装包损坏：缺少程序文件。");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // The list is materialised so that Count gives a fixed denominator for the percentage.
        var entries = archive.Entries.Where(e => e.Name.Length > 0).ToList();   // 跳过目录项
        var root = Path.GetFullPath(target);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // payload 内的路径形如 payload/WatchLock.exe，去掉顶层目录。
            var full = entry.FullName.Replace('\\', '/');
            var slash = full.IndexOf('/');
            // "payload/WatchLock.exe" has its slash at 7 and yields "WatchLock.exe", and
            // "payload/sub/a.dll" yields "sub/a.dll"; an entry with no slash is kept whole.
            var relative = slash >= 0 ? full.Substring(slash + 1) : full;
            var destination = Path.GetFullPath(Path.Combine(root, relative));
            // A skipped entry still advances i, so progress still reaches 100.
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;   // 防路径穿越
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
            // Progress counts files, not bytes: with 4 entries it reports 25, 50, 75 and 100.
            progress.Report((i + 1) * 100 / entries.Count);
        }
    }

    /// <summary>覆盖安装前停掉正在运行的 Watch Lock，否则 exe 被占用无法写入。</summary>
    internal static void StopRunning(string folder)
    {
        // Processes are matched by name and then narrowed to those whose module path begins with
        // folder, so a copy installed elsewhere keeps running; any exception while reading the
        // path or killing skips that process.
        foreach (var process in Process.GetProcessesByName("WatchLock"))
        {
            try
            {
                var path = process.MainModule?.FileName;
                if (path is not null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill();
                    // Waits up to five seconds for the files to be released before Extract
                    // overwrites them; after the timeout it moves on anyway.
                    process.WaitForExit(5000);
                }
            }
            catch { }
        }
    }

    internal static void Shortcut(string link, string target, string folder)
    {
        // The WScript.Shell COM object is driven by late binding; if its ProgID is not registered,
        // no shortcut is made and no error is raised.
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type == null) return;
        var shell = Activator.CreateInstance(type);
        var shortcut = type.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link })!;
        var shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { folder });
        // ",0" selects the first icon resource inside the exe.
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { target + ",0" });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "Watch Lock · 晾衣绳与一键锁屏" });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    internal static string StartMenuLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Watch Lock.lnk");

    internal static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Watch Lock.lnk");

    /// <summary>写“应用和功能”条目并生成卸载脚本。</summary>
    internal static void Register(string folder, bool desktop)
    {
        var exe = Path.Combine(folder, "WatchLock.exe");
        var uninstaller = Path.Combine(folder, "uninstall.ps1");
        // The byte-order mark lets PowerShell read the Chinese dialog text as UTF-8.
        File.WriteAllText(uninstaller, UninstallScript(folder, desktop), new UTF8Encoding(true));

        // On an update this opens the existing key, so each value is overwritten in place.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayVersion", Version);
        key.SetValue("Publisher", AppName);
        key.SetValue("DisplayIcon", exe);
        key.SetValue("InstallLocation", folder);
        key.SetValue("URLInfoAbout", "https://publisher.example");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // The quotes keep the command valid when the folder path contains spaces.
        key.SetValue("UninstallString", $"powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{uninstaller}\"");
        try
        {
            // Sums the bytes of every file in the folder, including ones not from the payload, and
            // converts to KB: 5,242,880 bytes becomes 5120. A failure leaves EstimatedSize unset.
            var size = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
        }
        catch { }
    }

    static string UninstallScript(string folder, bool desktop)
    {
        // Q makes a single-quoted PowerShell literal, doubling any embedded quote ("a'b" becomes
        // 'a''b'), so $ and backticks in paths are not expanded.
        static string Q(string value) => "'" + value.Replace("'", "''") + "'";
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Add-Type -AssemblyName System.Windows.Forms");
        builder.AppendLine("$answer = [System.Windows.Forms.MessageBox]::Show('确定要卸载 Watch Lock 吗？晾衣绳记录和设置会保留在本机。', '卸载 Watch Lock', 'YesNo', 'Question')");
        builder.AppendLine("if ($answer -ne 'Yes') { exit }");
        builder.AppendLine("$dir = " + Q(folder));
        // The -like "$dir*" filter mirrors StopRunning, and the 500 ms sleep gives stopped
        // processes time to release their files.
        builder.AppendLine("Get-Process WatchLock -ErrorAction SilentlyContinue | Where-Object { $_.Path -like \"$dir*\" } | Stop-Process -Force -ErrorAction SilentlyContinue");
        builder.AppendLine("Start-Sleep -Milliseconds 500");
        builder.AppendLine("Remove-Item -LiteralPath " + Q(StartMenuLink) + " -Force -ErrorAction SilentlyContinue");
        builder.AppendLine("Remove-Item -LiteralPath " + Q(DesktopLink) + " -Force -ErrorAction SilentlyContinue");
        // Also clears the WatchLockWindows value under the per-user Run key, along with the
        // uninstall key that Register writes.
        builder.AppendLine("Remove-ItemProperty -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -Name 'WatchLockWindows' -ErrorAction SilentlyContinue");
        builder.AppendLine("Remove-Item -Path 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\WatchLock' -Recurse -Force -ErrorAction SilentlyContinue");
        // Only the files unpacked from the payload are removed, so a folder that already held other
        // files (a drive root, Documents) keeps them.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")!)
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
            {
                var full = entry.FullName.Replace('\\', '/');
                // Strips the top folder the same way Extract does, so the paths match what was
                // written: "payload/WatchLock.exe" becomes Join-Path $dir 'WatchLock.exe', and
                // with no slash IndexOf gives -1, so the name is kept whole.
                builder.AppendLine("Remove-Item -LiteralPath (Join-Path $dir " + Q(full.Substring(full.IndexOf('/') + 1)) + ") -Force -ErrorAction SilentlyContinue");
            }
        // 正在运行的脚本先释放掉所在目录，再延迟删除脚本本身，目录空了才删（脚本完成后 2 秒）。
        builder.AppendLine("Set-Location $env:TEMP");
        // The detached cmd outlives the script; because rmdir has no /s, it removes $dir only when
        // nothing else is left in it.
        builder.AppendLine("Start-Process cmd.exe -ArgumentList ('/c timeout /t 2 /nobreak >nul & del /f /q \"' + (Join-Path $dir 'uninstall.ps1') + '\" & rmdir \"' + $dir + '\"') -WindowStyle Hidden");
        builder.AppendLine("[System.Windows.Forms.MessageBox]::Show('Watch Lock 已卸载。', '卸载 Watch Lock') | Out-Null");
        return builder.ToString();
    }
}

/// <summary>
/// A single dialog whose install button becomes a close button once installation succeeds.
/// </summary>
internal sealed class SetupForm : Form
{
    readonly TextBox folder = new() { Width = 340 };
    readonly CheckBox desktop = new() { Text = "创建桌面快捷方式", Checked = true, AutoSize = true };
    readonly CheckBox launch = new() { Text = "安装完成后打开 Watch Lock", Checked = true, AutoSize = true };
    readonly ProgressBar progress = new() { Width = 440, Height = 8, Visible = false };
    readonly Label status = new() { AutoSize = true, ForeColor = Color.FromArgb(110, 110, 115) };
    readonly Button install = new() { Width = 110, Height = 34 };
    readonly Button cancel = new() { Text = "取消", Width = 90, Height = 34 };
    /// <summary>
    /// Set only after a full successful install; from then on the install button closes the form
    /// instead of reinstalling.
    /// </summary>
    bool done;

    internal SetupForm()
    {
        // Read once at construction, it picks the button label (update or install) and the status
        // hint.
        var installed = Setup.AlreadyInstalled();
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96f, 96f);
        Text = "安装 Watch Lock";
        Font = new Font("Microsoft YaHei UI", 9.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        // With 96 DPI as the design baseline, the fixed pixel positions below scale on high-DPI
        // screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(500, 330);
        // If the icon cannot be extracted, the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        var title = new Label
        {
            Text = "Watch Lock",
            Font = new Font("Microsoft YaHei UI", 20f, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(28, 22),
        };
        var subtitle = new Label
        {
            Text = "Windows 版 " + Setup.Version + " · 晾衣绳 + 一键锁屏熄屏",
            AutoSize = true,
            ForeColor = Color.FromArgb(110, 110, 115),
            Location = new Point(31, 66),
        };
        var pathLabel = new Label { Text = "安装位置", AutoSize = true, Location = new Point(30, 112) };
        folder.Text = Setup.DefaultFolder();
        folder.Location = new Point(30, 136);
        var browse = new Button { Text = "浏览…", Width = 90, Height = 27, Location = new Point(380, 134) };
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog { Description = "选择安装位置", SelectedPath = folder.Text };
            // AppName is appended to the chosen folder, so choosing D:\Apps gives D:\Apps\Watch
            // Lock rather than unpacking into D:\Apps itself.
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = Path.Combine(dialog.SelectedPath, Setup.AppName);
        };
        desktop.Location = new Point(30, 178);
        launch.Location = new Point(30, 206);
        progress.Location = new Point(30, 244);
        status.Location = new Point(28, 258);
        install.Text = installed ? "更新" : "安装";
        install.Location = new Point(280, 278);
        install.BackColor = Color.FromArgb(47, 111, 236);
        install.ForeColor = Color.White;
        install.FlatStyle = FlatStyle.Flat;
        install.FlatAppearance.BorderSize = 0;
        cancel.Location = new Point(400, 278);
        cancel.FlatStyle = FlatStyle.System;
        // Because install is also the AcceptButton, Enter follows the same path: it runs Install
        // before success and closes the form after.
        install.Click += async (_, _) => { if (done) Close(); else await Install(); };
        cancel.Click += (_, _) => Close();
        AcceptButton = install;
        CancelButton = cancel;
        Controls.AddRange(new Control[] { title, subtitle, pathLabel, folder, browse, desktop, launch, progress, status, install, cancel });
        if (installed) status.Text = "检测到已安装的 Watch Lock，将更新到这个版本（设置和晾衣绳保留）。";
        ResumeLayout(false);
        PerformLayout();
    }

    async Task Install()
    {
        var target = folder.Text.Trim();
        // A blank or whitespace-only path silently does nothing.
        if (target.Length == 0) return;
        // Locks the button, Cancel and the path box while the awaited work runs, so Install cannot
        // start twice.
        install.Enabled = cancel.Enabled = folder.Enabled = false;
        progress.Visible = true;
        try
        {
            status.Text = "正在准备…";
            // Stopping and extraction run on pool threads; each await resumes on the UI thread, so
            // the status and control updates happen there.
            await Task.Run(() => Setup.StopRunning(target));
            Directory.CreateDirectory(target);
            status.Text = "正在复制文件…";
            // Created on the UI thread, Progress posts each Report back to it, and Math.Min keeps
            // the value within the bar's maximum of 100.
            var report = new Progress<int>(value => progress.Value = Math.Min(100, value));
            await Task.Run(() => Setup.Extract(target, report));

            var exe = Path.Combine(target, "WatchLock.exe");
            status.Text = "正在创建快捷方式…";
            // Shortcut failures are ignored, and installation continues without the shortcut.
            try { Setup.Shortcut(Setup.StartMenuLink, exe, target); } catch { }
            if (desktop.Checked) { try { Setup.Shortcut(Setup.DesktopLink, exe, target); } catch { } }
            else { try { File.Delete(Setup.DesktopLink); } catch { } }
            // Any exception from Register goes to the catch blocks below, leaving done false.
            Setup.Register(target, desktop.Checked);

            done = true;
            status.Text = "安装完成。之后在开始菜单或桌面打开 Watch Lock，它会住在右下角托盘里。";
            install.Text = "完成";
            install.Enabled = true;
            cancel.Visible = false;
            if (launch.Checked) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = target });
        }
        catch (UnauthorizedAccessException)
        {
            // The specific exceptions are caught before the general one so each gets its own
            // message.
            Fail("没有权限写入这个文件夹，请换一个位置（例如默认位置）。");
        }
        catch (IOException ex)
        {
            Fail("文件被占用或无法写入：" + ex.Message + "\n请先在托盘退出 Watch Lock 再试。");
        }
        catch (Exception ex)
        {
            Fail("安装失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Hides the progress bar and re-enables the inputs so the user can pick another folder and
    /// retry; done stays false.
    /// </summary>
    void Fail(string message)
    {
        progress.Visible = false;
        status.Text = "";
        MessageBox.Show(this, message, "安装 Watch Lock", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        install.Enabled = cancel.Enabled = folder.Enabled = true;
    }
}
