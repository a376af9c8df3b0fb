using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WatchLock;

/// <summary>
/// Shows the license state and takes an activation code.
/// </summary>
internal sealed class ActivationWindow : Window
{
    private readonly Licensing licensing;
    private readonly TextBlock state;
    private readonly TextBox code;
    private readonly Button activate;
    private readonly TextBlock message;

    public ActivationWindow(Licensing licensing)
    {
        this.licensing = licensing;
        Title = "Watch Lock · 授权信息";
        Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0xf6, 0xf8, 0xfc));
        Foreground = SettingsWindow.Ink;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 14;

        var stack = new StackPanel { Margin = new Thickness(28) };
        stack.Children.Add(new TextBlock { Text = "激活 Watch Lock", FontSize = 24, FontWeight = FontWeights.SemiBold });
        state = new TextBlock { Foreground = Brushes.SlateGray, Margin = new Thickness(0, 6, 0, 16) };
        stack.Children.Add(state);
        stack.Children.Add(new TextBlock
        {
            Text = "锁屏和关闭显示器永久免费；试用结束后，晾衣绳需要激活码。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });
        code = new TextBox
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 13,
            Padding = new Thickness(8),
            TextWrapping = TextWrapping.Wrap,
            BorderBrush = Brushes.LightSteelBlue,
            ToolTip = "粘贴激活码，例如 WL-XXXXXXXX-…",
        };
        stack.Children.Add(code);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        // SettingsWindow.Button keeps this window's buttons styled like the settings window.
        activate = SettingsWindow.Button("激活", primary: true);
        // Enter inside the code box triggers activation.
        activate.IsDefault = true;
        activate.Click += async (_, _) => await ActivateCode();
        buttons.Children.Add(activate);
        var buy = SettingsWindow.Button("购买激活码", primary: false);
        buy.Click += (_, _) =>
        {
            // Opening through the shell uses the default browser.
            try { Process.Start(new ProcessStartInfo(License.PurchaseUrl) { UseShellExecute = true }); }
            catch (Exception e) { ShowMessage("无法打开浏览器：" + e.Message); }
        };
        buttons.Children.Add(buy);
        stack.Children.Add(buttons);

        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0) };
        stack.Children.Add(message);
        Content = stack;
        ShowState();
    }

    private void ShowState()
    {
        state.Text = licensing.StatusText;
        // Once licensed, the code box and button stay disabled. This is also where activate is
        // turned back on after ActivateCode disabled it.
        code.IsEnabled = activate.IsEnabled = licensing.State != LicenseState.Licensed;
    }

    /// <summary>Shows a notice from the tray (for example, that the trial has ended) as an error.</summary>
    public void ShowMessage(string text)
    {
        // Refreshes the state line first, so the error sits under a current status.
        ShowState();
        message.Text = text;
        message.Foreground = Brushes.Firebrick;
    }

    private async Task ActivateCode()
    {
        // Disabled so a second click cannot send a parallel request. ShowState re-enables it
        // unless activation succeeded.
        activate.IsEnabled = false;
        message.Text = "正在激活…";
        message.Foreground = Brushes.SlateGray;
        string? problem;
        try
        {
            // Null means success. Otherwise the string is a message ready to show.
            problem = await licensing.Activate(code.Text);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // No network or no answer in time: the request itself failed.
            problem = License.Explain("unavailable", null);
        }
        if (problem is null)
        {
            ShowState();
            message.Text = "激活成功，感谢支持！";
            message.Foreground = Brushes.SeaGreen;
            return;
        }
        ShowMessage(problem);
    }
}
