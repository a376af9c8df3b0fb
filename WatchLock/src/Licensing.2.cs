using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace WatchLock;

/// <summary>
/// Decides whether the app is licensed or inside its trial window,
/// and keeps that decision honest between servers.
///
/// States are computed locally and cheaply on every check: a verified, unrevoked
/// token is <see cref="LicenseState.Licensed"/>; failing that the trial runs as
/// long as the clock it can observe allows. Servers are consulted at most once per
/// <see cref="License.RecheckInterval"/> and are always optional.
/// </summary>
internal sealed class Licensing {
    internal LicenseState State { get; private set; }
    internal TimeSpan TrialLeft { get; private set; }
    internal uint Serial { get; private set; }

    /// <summary>Whether paid work is allowed: licensed, or the trial is still running.</summary>
    internal bool Entitled => State != LicenseState.Expired;

    internal event Action? Changed;

    /// <summary>A question for the person sitting here, already worded for them.</summary>
    internal event Action<string>? Problem;

    internal Licensing(string directory) {
        this.directory = directory;

        timer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromMinutes(5)
        };
        timer.Tick += (_, _) => Refresh();
    }

    internal void Start() {
        Refresh();
        timer.Start();
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPower;
    }

    internal void Stop() {
        timer.Stop();
        // SystemEvents is static, and a handler left attached keeps this instance alive and still
        // called.
        Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPower;
    }

    private void OnPower(object? sender, PowerModeChangedEventArgs e) {
        if (e.Mode == PowerModes.Resume) {
            // PowerModeChanged is raised off the UI thread. Refresh changes state and raises
            // events, so it is moved to the dispatcher. After resume the clock may have jumped
            // while the timer did not tick.
            _ = System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)Refresh);
        }
    }

    // MARK: - Identity

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Identity of this installation. The Mac app uses its hardware UUID; on
    /// Windows that is the Cryptography\MachineGuid, which survives renames and
    /// is what installers use. Both sides just need the <i>same bytes</i>, fixed
    /// at activation - token alteration is defended by its signature, not by
    /// proving hardware identity that software on a PC cannot prove anyway.
    /// </summary>
    private static string MachineId() {
        try {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one.
            using var crypto = Microsoft.Win32.RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (crypto?.GetValue("MachineGuid") is string guid && guid.Length > 0) {
                return guid;
            }
        }
        catch {
            // Runs without the value are rare; a stable placeholder still beats failing.
        }

        // This fallback changes if the computer is renamed. Device then changes, the stored token
        // no longer verifies, and Refresh asks for a new one.
        return "unknown-" + Environment.MachineName;
    }

    /// <summary>
    /// This is computed once per process.
    /// </summary>
    internal static string Device { get; } = License.DeviceId(MachineId());

    // MARK: - Persistence

    private const string RegistryPath = @"Software\WatchLock";
    private string LicenseFile => Path.Combine(directory, "license.json");
    private string TrialFile => Path.Combine(directory, ".trial");

    /// <summary>
    /// Same shape as the Mac app's stored token.
    /// </summary>
    private sealed record Stored {
        public Stored(string? Code, string? Token, DateTimeOffset? Checked) {
            this.Code = Code;
            this.Token = Token;
            this.Checked = Checked;
        }

        public string? Code { get; init; }
        public string? Token { get; init; }
        public DateTimeOffset? Checked { get; init; }
    }

    private Stored Load() {
        try {
            // Any read or parse failure is treated as holding nothing, never as an error.
            return JsonSerializer.Deserialize<Stored>(File.ReadAllText(LicenseFile)) ?? new Stored(null, null, null);
        }
        catch {
            return new Stored(null, null, null);
        }
    }

    private void Save(Stored stored) {
        Directory.CreateDirectory(directory);
        // Writing to a temp file and moving it over means a crash mid-write leaves the old file
        // whole. A truncated file would make Load return an empty record and drop the token.
        string temp = LicenseFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(stored));
        File.Move(temp, LicenseFile, overwrite: true);
    }

    /// <summary>A unix-seconds timestamp, or null if nothing sane was stored.</summary>
    private static DateTimeOffset? Read(string? text) {
        // Zero, negative or non-numeric text reads as null, which counts the same as a missing
        // store.
        return long.TryParse(text, out long seconds) && seconds > 0
            ? DateTimeOffset.FromUnixTimeSeconds(seconds)
            : null;
    }

    /// <summary>
    /// The earlier of two starts. Deleting one store does not start a "new" trial;
    /// only deleting both does.
    /// Whatever is missing is written again from what survived.
    /// </summary>
    private DateTimeOffset TrialStart() {
        DateTimeOffset? file = null;
        DateTimeOffset? registry = null;

        try {
            file = Read(File.ReadAllText(TrialFile).Trim());
        }
        catch {
            // Missing or unreadable.
        }

        try {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
            registry = Read(key?.GetValue("TrialStart") as string);
        }
        catch {
            // Missing or unreadable.
        }

        // The earlier start wins. With the file at 1,700,000,000 and the registry at
        // 1,690,000,000, the registry value is kept and the file is rewritten. If only one
        // survived, it is used. Only when both are missing or unreadable does a new trial start
        // now.
        var start = file is not null && registry is not null
            ? (file < registry ? file : registry).Value
            : file ?? registry ?? DateTimeOffset.UtcNow;
        string text = start.ToUnixTimeSeconds().ToString();

        try {
            // Only a store that differs from the chosen start is written, so a surviving store
            // restores a deleted one. A failed write still returns the computed start.
            if (file != start) {
                Directory.CreateDirectory(directory);
                File.WriteAllText(TrialFile, text);
            }
        }
        catch {
            // Best-effort.
        }

        try {
            if (registry != start) {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue("TrialStart", text);
            }
        }
        catch {
            // Best-effort.
        }

        return start;
    }

    /// <summary>
    /// The furthest the app has ever observed the present to be. A clock that is
    /// more than a day behind it counts as rewound, and the record only moves forward.
    /// </summary>
    private DateTimeOffset? LastSeen(DateTimeOffset now, out bool rewound) {
        DateTimeOffset? seen = null;

        try {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath);
            seen = Read(key?.GetValue("TrialLastSeen") as string);
        }
        catch {
            // Nothing recorded yet.
        }

        // A clock more than a day behind the record counts as rewound. For example, with seen at
        // 1,000,000 and now at 913,000, now − seen is about −24.2 hours, so it is rewound. A lag
        // of under a day is tolerated.
        rewound = seen is not null && now - seen.Value < TimeSpan.FromDays(-1);

        // When rewound, the record is left alone, so setting the clock forward again does not
        // lower the high-water mark. An equal or earlier time within the tolerance is not written
        // either.
        if (!rewound && (seen is null || now > seen.Value)) {
            try {
                using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath);
                key.SetValue("TrialLastSeen", now.ToUnixTimeSeconds().ToString());
            }
            catch {
                // Best-effort.
            }
        }

        return seen;
    }

    // MARK: - State

    internal string StatusText => State switch {
        LicenseState.Licensed => "已激活",
        LicenseState.Trial => "试用中 · " + License.TrialLeftText(TrialLeft),
        _ => "试用已结束 · 点此激活",
    };

    /// <summary>Re-derives the state from local evidence. Cheap; safe to run often.</summary>
    internal void Refresh() {
        var previous = State;
        // The first Refresh always raises Changed, even when the computed state equals the default
        // value of State.
        bool initial = !loaded;
        var stored = Load();
        uint? serial = stored.Code is { Length: > 0 } code ? License.VerifyCode(code, License.LicensePublicKey) : null;
        bool licensed = serial is not null &&
            License.VerifyToken(stored.Token, serial.Value, Device, License.ServerPublicKey);

        // A genuine code whose token is missing or for another device: get the
        // token now, quietly.
        if (serial is not null && !licensed) {
            // This is fire-and-forget. silentTried limits it to one attempt until Activate
            // succeeds, so the five-minute timer does not post on every tick.
            _ = ActivateQuietly(stored.Code!);
        }

        if (licensed) {
            Serial = serial!.Value;
            TrialLeft = TimeSpan.Zero;
            State = LicenseState.Licensed;
        }
        else {
            var now = DateTimeOffset.UtcNow;
            var seen = LastSeen(now, out bool rewound);
            // TrialStart runs on every unlicensed Refresh, so a deleted store is rewritten within
            // one timer interval.
            TrialLeft = License.TrialLeft(TrialStart(), seen, now);
            Serial = 0;
            // A zero or negative remainder means Expired.
            State = TrialLeft > TimeSpan.Zero ? LicenseState.Trial : LicenseState.Expired;
        }

        loaded = true;
        if (initial || previous != State) {
            Changed?.Invoke();
        }

        _ = RecheckIfDue();
    }

    /// <summary>
    /// POST the same JSON bodies to the same domains the Mac app uses, so the
    /// Mac worker and the Windows worker can be the same KV.
    /// </summary>
    private async Task<Reply?> Post(string path, string code) {
        var body = new {
            code,
            device = Device,
            name = Environment.MachineName + "（Windows）",
            platform = "windows",
            app = Updater.CurrentLabel,
        };

        using var json = await ActivationTransport.PostAsync(http, path, body);
        // A null reply means the request itself failed. This is kept apart from a server reply
        // that carries an error.
        if (json is null) {
            return null;
        }
        var root = json.RootElement;

        // Only a JSON true counts; a string "true" does not.
        bool ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
        string? token = root.TryGetProperty("token", out var tokenEl) && tokenEl.ValueKind == JsonValueKind.String
            ? tokenEl.GetString() : null;
        string? error = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
            ? errEl.GetString() : null;
        string[]? devices = root.TryGetProperty("devices", out var devArr) && devArr.ValueKind == JsonValueKind.Array
            ? devArr.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")
                .ToArray()
            : null;
        string? platform = root.TryGetProperty("platform", out var platEl) && platEl.ValueKind == JsonValueKind.String
            ? platEl.GetString() : null;

        return new Reply(ok, token, error, devices, platform);
    }

    internal sealed record Reply(bool Ok, string? Token, string? Error, string[]? Devices, string? Platform);

    /// <summary>
    /// Validates a user-entered code and binds this device. A null return is
    /// success; otherwise a string the user should read as-is.
    /// </summary>
    internal async Task<string?> Activate(string code) {
        var serial = License.VerifyCode(code, License.LicensePublicKey);
        if (serial is null) {
            return "激活码无效，请检查是否复制完整。";
        }

        var reply = await Post("activate", code.Trim());
        if (reply is null) {
            return "激活服务连接失败，已尝试备用线路。请切换网络或检查代理后重试。";
        }
        // The token must verify against this serial and this Device before it is saved. A reply
        // bound elsewhere is explained to the user, not stored.
        if (!(reply is { Ok: true, Token: { } got }) || !License.VerifyToken(got, serial.Value, Device, License.ServerPublicKey)) {
            return License.Explain(reply.Error, reply.Devices, reply.Platform);
        }

        Save(new Stored(code.Trim(), got, DateTimeOffset.UtcNow));
        silentTried = false;
        Refresh();
        return null;
    }

    // MARK: - Online re-check

    private readonly string directory;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private bool checking;
    private bool silentTried;
    private bool loaded;

    /// <summary>
    /// Once the last check is <see cref="License.RecheckInterval"/> old. Only
    /// <c>not_activated</c>, <c>revoked</c> and <c>invalid</c> replies remove the
    /// token. Any other outcome - network, server error, migration window
    /// (<c>unconfigured</c>) - changes nothing. A paid person is never taken
    /// offline by a failed check.
    /// </summary>
    private async Task RecheckIfDue() {
        // This blocks overlapping checks from the timer, resume and Refresh. The Refresh at the
        // end of a check re-enters here while checking is still true and returns at once.
        if (checking || State != LicenseState.Licensed) {
            return;
        }

        var stored = Load();
        if (stored.Checked is { } last && DateTimeOffset.UtcNow - last < License.RecheckInterval) {
            return;
        }

        checking = true;
        try {
            var reply = await Post("check", stored.Code ?? "");
            if (reply is null) {
                return;
            }

            if (reply is { Ok: true, Token: { } token }) {
                Save(stored with { Token = token, Checked = DateTimeOffset.UtcNow });
                return;
            }

            if (reply.Error is not ("not_activated" or "revoked" or "invalid")) {
                return;
            }

            // not_activated keeps the code, so the next Refresh sees a valid code without a token
            // and may try a quiet activation. revoked and invalid clear everything, which drops
            // the state to trial or expired.
            Save(reply.Error == "not_activated"
                ? stored with { Token = null, Checked = null }
                : new Stored(null, null, null));
            Refresh();
            Problem?.Invoke(License.Explain(reply.Error, reply.Devices, null));
        }
        finally {
            checking = false;
        }
    }

    /// <summary>A best-effort activation from what we already hold.</summary>
    private async Task ActivateQuietly(string code) {
        if (silentTried) {
            return;
        }

        silentTried = true;
        var reply = await Post("activate", code);
        if (reply is null) {
            return;
        }

        if (reply is { Ok: true, Token: { } token }) {
            // The file is read again after the await, so anything saved while the request was out
            // is kept apart from the new token and check time.
            var now = Load();
            Save(now with { Token = token, Checked = DateTimeOffset.UtcNow });
            Refresh();
        }
        else if (reply.Error is not null) {
            if (reply.Error is "revoked" or "invalid") {
                Save(new Stored(null, null, null));
            }
            Problem?.Invoke(License.Explain(reply.Error, reply.Devices, reply.Platform));
        }
    }
}
