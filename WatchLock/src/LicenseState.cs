namespace WatchLock;

/// <summary>
/// Trial is declared first, so it is the enum's default zero value.
/// </summary>
internal enum LicenseState
{
    Trial,
    Licensed,
    Expired,
}
