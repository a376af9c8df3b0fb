/*
 * Builds the settings window entirely in code, with buttons that forward to the reveal, capture
 * and lock callbacks the caller supplies, a read-only box that records a new lock shortcut, a
 * startup check box and a status line. While the recorder box has keyboard focus, the suspend
 * callback runs so the current global hotkey is released. Losing that focus, or closing the
 * window, runs the resume callback. A recorded combination replaces the draft only after
 * Shortcut.Validate returns null, and nothing takes effect until Save hands the draft and check
 * box state to the save callback, whose returned message, if any, is shown as an error.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WatchLock;

internal sealed class SettingsWindow : Window
{
    /// <summary>
    /// Shortcut waiting to be saved; it starts as the current one and is replaced only by a
    /// recording that passed validation.
    /// </summary>
    private Shortcut draft;
    private readonly TextBox recorder;
    private readonly TextBlock status;
    private readonly CheckBox startup;
    /// <summary>
    /// Kept in a field because both the focus-loss handler and the Closed handler must restore the
    /// hotkey.
    /// </summary>
    private readonly Action resume;
    /// <summary>
    /// Shared dark text brush, also used by Button for the text of secondary buttons.
    /// </summary>
    internal static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x24, 0x2e, 0x3e));

    public SettingsWindow(Shortcut current, bool startupEnabled, Action lockAction,
        Func<Shortcut, bool, string?> save, Action suspend, Action resumeHotkey, Action revealShelf,
        Action capture)
    {
        draft = current;
        resume = resumeHotkey;
        Title = "Watch Lock · Windows 晾衣绳测试版";
        Width = 560; Height = 575; MinWidth = 480; MinHeight = 470;
        Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf8, 0xfc));
        Foreground = Ink;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 14;

        var stack = new StackPanel { Margin = new Thickness(28) };
        stack.Children.Add(new TextBlock
        {
            Text = "Watch Lock",
            FontSize = 29,
            FontWeight = FontWeights.SemiBold,
        });
        stack.Children.Add(new TextBlock
        {
            Text = "Windows · 0.3.0 晾衣绳测试版",
            Foreground = Brushes.SlateGray,
            Margin = new Thickness(0, 6, 0, 16),
        });

        var reveal = Button("打开晾衣绳", primary: true);
        reveal.HorizontalAlignment = HorizontalAlignment.Left;
        reveal.Margin = new Thickness(0, 0, 0, 8);
        reveal.Click += (_, _) => revealShelf();
        stack.Children.Add(reveal);

        var captureButton = Button("截图并飞上绳子 · Ctrl + Alt + S", primary: true);
        captureButton.HorizontalAlignment = HorizontalAlignment.Left;
        captureButton.Click += (_, _) => capture();
        stack.Children.Add(captureButton);
        stack.Children.Add(new TextBlock
        {
            Text = "截图快捷键会打开选区，松手后自动飞上绳子。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.SlateGray,
            FontSize = 12,
            Margin = new Thickness(0, 8, 0, 17),
        });

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "锁屏并熄屏",
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 15),
        });

        recorder = new TextBox
        {
            Text = current.Label,
            IsReadOnly = true,
            FontSize = 20,
            Padding = new Thickness(12),
            Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf8, 0xfc)),
            Foreground = Ink,
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.LightSteelBlue,
        };
        recorder.ToolTip = "点击后按下快捷键。支持 Ctrl / Alt / Shift 组合或 F1–F24（F12 除外）。";
        // Releasing the registered hotkey on focus lets the user press the existing combination
        // here without it firing the lock action instead of reaching the box.
        recorder.GotKeyboardFocus += (_, _) =>
        {
            suspend();
            SetStatus("按下新快捷键，然后点击保存。", false);
        };
        // Any way of leaving the box, including Escape in Record, restores the hotkey, whether or
        // not a new shortcut was chosen.
        recorder.LostKeyboardFocus += (_, _) => resume();
        recorder.PreviewKeyDown += Record;
        panel.Children.Add(recorder);
        panel.Children.Add(new TextBlock
        {
            Text = "点击上方修改快捷键",
            Foreground = Brushes.LightSlateGray,
            Margin = new Thickness(0, 7, 0, 17),
        });

        startup = new CheckBox
        {
            Content = "登录 Windows 后自动运行",
            IsChecked = startupEnabled,
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 18),
        };
        panel.Children.Add(startup);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var saveButton = Button("保存设置", primary: true);
        saveButton.Click += (_, _) =>
        {
            // The save callback returns null on success or a message on failure. IsChecked == true
            // treats an indeterminate check box as off.
            var problem = save(draft, startup.IsChecked == true);
            SetStatus(problem ?? "设置已保存", problem is not null);
        };
        buttons.Children.Add(saveButton);
        var lockButton = Button("立即锁屏并熄屏", primary: false);
        lockButton.Click += (_, _) => lockAction();
        buttons.Children.Add(lockButton);
        panel.Children.Add(buttons);

        stack.Children.Add(new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(16),
            Child = panel,
        });
        status = new TextBlock
        {
            Text = "关闭窗口后仍在右下角托盘运行。",
            Foreground = Brushes.LightSlateGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 0),
        };
        stack.Children.Add(status);
        stack.Children.Add(new TextBlock
        {
            Text = "按键或鼠标唤醒，使用 Windows 原有方式登录。",
            Foreground = Brushes.LightSlateGray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 9, 0, 0),
            FontSize = 12,
        });
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Starting with focus on the save button means the hotkey is suspended only once the user
        // deliberately enters the recorder.
        Loaded += (_, _) => saveButton.Focus();
        Closed += (_, _) => resume();
    }

    /// <summary>
    /// Primary buttons get a blue fill with white text, and others a pale fill with Ink text. The
    /// right margin of 10 spaces buttons placed in a horizontal row.
    /// </summary>
    internal static Button Button(string label, bool primary) => new()
    {
        Content = label,
        Padding = new Thickness(14, 9, 14, 9),
        Margin = new Thickness(0, 0, 10, 0),
        BorderThickness = new Thickness(0),
        Background = primary
            ? new SolidColorBrush(Color.FromRgb(0x4e, 0x73, 0xf5))
            : new SolidColorBrush(Color.FromRgb(0xe5, 0xeb, 0xf4)),
        Foreground = primary ? Brushes.White : Ink,
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// PreviewKeyDown handler that turns one key press into a candidate Shortcut built from the
    /// currently held modifiers.
    /// </summary>
    private void Record(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab) return; // keep keyboard accessibility
        // Marking the key handled stops it from acting on the box or the window. Tab, above, is
        // the only key let through.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
        // Ctrl+Alt+L arrives as Key.System with SystemKey L.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // A press of a modifier alone is ignored, so the user can hold modifiers first, and the
        // draft changes only when a non-modifier key arrives.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        if (key == Key.Escape)
        {
            // Escape leaves the draft untouched and clears focus, which fires LostKeyboardFocus
            // and resumes the hotkey.
            Keyboard.ClearFocus();
            return;
        }
        // Modifiers are read at the moment the key goes down and mapped to native flags. For
        // example, Ctrl+Shift+F9 yields Native.Ctrl | Native.Shift with the virtual key of F9.
        var mods = Keyboard.Modifiers;
        uint native =
            (mods.HasFlag(ModifierKeys.Control) ? Native.Ctrl : 0) |
            (mods.HasFlag(ModifierKeys.Alt) ? Native.Alt : 0) |
            (mods.HasFlag(ModifierKeys.Shift) ? Native.Shift : 0) |
            (mods.HasFlag(ModifierKeys.Windows) ? Native.WinKey : 0);
        var selected = new Shortcut((uint)KeyInterop.VirtualKeyFromKey(key), native);
        var validation = selected.Validate();
        // A rejected combination shows the validation message in red and keeps the previous draft.
        if (validation is not null)
        {
            SetStatus(validation, true);
            return;
        }
        draft = selected;
        recorder.Text = draft.Label;
        SetStatus("快捷键已选择，点击保存后生效。", false);
    }

    /// <summary>
    /// Any message replaces the previous one. error selects a red foreground, otherwise slate gray.
    /// </summary>
    public void SetStatus(string message, bool error)
    {
        status.Text = message;
        status.Foreground = error ? Brushes.Firebrick : Brushes.SlateGray;
    }
}
