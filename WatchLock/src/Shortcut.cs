/*
 * Validates and labels a hotkey stored as a Windows virtual-key code plus Alt, Control and Shift
 * bit flags.
 */
namespace WatchLock;

/// <summary>按 Windows 的虚拟键码记录快捷键，避免过早绑定某个键盘布局的字符。</summary>
public sealed record Shortcut(uint Key, uint Modifiers)
{
    private const uint Alt = 0x1, Control = 0x2, Shift = 0x4;

    public static Shortcut Default => new(0x4C, Control | Alt); // L

    public string? Validate()
    {
        if ((Modifiers & ~(Control | Alt | Shift)) != 0)
            return "请使用 Ctrl、Alt、Shift；Windows 键组合留给系统。";
        if (Key == 0x7B)
            return "F12 由 Windows 保留，请换一个键。";

        // Virtual keys 0x70–0x87 are F1–F24. Letters A–Z and digits 0–9 share their ASCII codes,
        // which Label relies on when it casts Key to char.
        var functionKey = Key is >= 0x70 and <= 0x87;
        var ordinaryKey = Key is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39;
        if (!functionKey && !ordinaryKey)
            return "请选择字母、数字或 F1–F24。";
        // Function keys may be used bare, but letters and digits need Ctrl or Alt; Shift alone is
        // rejected.
        if (!functionKey && (Modifiers & (Control | Alt)) == 0)
            return "字母或数字需要搭配 Ctrl 或 Alt，避免影响日常输入。";
        return null;
    }

    public string Label
    {
        get
        {
            // Example: Key 0x71 gives "F" + 2, that is F2. Default gives "Ctrl + Alt + L".
            var name = Key is >= 0x70 and <= 0x87
                ? "F" + (Key - 0x6F)
                : ((char)Key).ToString();
            return ((Modifiers & Control) != 0 ? "Ctrl + " : "")
                + ((Modifiers & Alt) != 0 ? "Alt + " : "")
                + ((Modifiers & Shift) != 0 ? "Shift + " : "")
                + name;
        }
    }
}
