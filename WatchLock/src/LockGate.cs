/*
 * Two-flag gate. Request arms it, and ConfirmLock confirms only an armed request. Consume returns
 * true just for an armed, confirmed lock, and Consume and Cancel both clear both flags.
 */
namespace WatchLock;

/// <summary>系统锁定成功后才允许熄屏，避免用户取消锁屏后显示器突然关闭。</summary>
public sealed class LockGate
{
    public bool Pending { get; private set; }
    public bool Confirmed { get; private set; }

    public void Request()
    {
        Pending = true;
        Confirmed = false;
    }

    public bool ConfirmLock()
    {
        Confirmed = Pending;
        return Confirmed;
    }

    public bool Consume()
    {
        var shouldTurnOff = Pending && Confirmed;
        Cancel();
        return shouldTurnOff;
    }

    public void Cancel()
    {
        Pending = false;
        Confirmed = false;
    }
}
