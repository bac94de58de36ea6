using System.Text.Json;
using Bridge.Desktop.Contracts;
using Bridge.Kit;
using Bridge.Kit.Host;
using Bridge.Kit.Ipc;
using Bridge.Kit.Packages;
using Bridge.Kit.Services;
using Bridge.Kit.Win32;
using Bridge.Kit.Storage;
namespace Bridge.Desktop;

/// <summary>The back end of Bridge Desktop, which answers the interface's requests.</summary>
internal sealed class BackEnd : IBackEnd
{
    /// <summary>
    /// The two callbacks always return 0 and 1f.
    /// </summary>
    private readonly OpenWindows _windows = new(() => 0, () => 1f);
    private readonly Apps _apps = new();
    private readonly Notifications _notes = new(null, null);

    /// <summary>A push to the interface.</summary>
    public event Action<string, object?>? Notify;

    public BackEnd()
    {
        var store = PackageStore.For("bridge-desktop");

        // The tray applications saved in the settings, started a little after this.
        if (store.Setting("trayApps") is { ValueKind: JsonValueKind.Array } saved)
        {
            // Non-string entries and empty strings are dropped rather than failing, so a
            // hand-edited settings array such as ["a.exe", 3, ""] still starts only "a.exe".
            var exes = saved.EnumerateArray()
                .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")
                .Where(x => x != "")
                .ToList();
            // The list is built before the delay, so the settings are read once at construction;
            // the continuation runs on a pool thread and its result is discarded, so a failure in
            // StartTrayApps is not observed here.
            _ = Task.Delay(4000).ContinueWith(_ => _windows.StartTrayApps(exes));
        }

        var bridge = BridgePid();
        // Only set when a pid was passed, so the sound list hides the bridge's own process tree
        // just when that pid is known.
        if (bridge != 0) Audio.Hidden = () => Audio.Tree(bridge);

        Sensors.Helper = HelperSensors.CpuTemp;

        // The icon a program plays sound under comes from its own file.
        Audio.IconFor = path =>
        {
            // The icon hook is synchronous, so the async PNG read is blocked on here; only file,
            // permission and COM failures turn into a missing icon, and any other exception still
            // propagates.
            try { return Icons.Png(path, 32).GetAwaiter().GetResult(); }
            catch (Exception e) when (
                e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            { return null; }
        };
    }

    private static uint BridgePid()
    {
        var args = Environment.GetCommandLineArgs();
        var i = Array.IndexOf(args, "--bridge-pid");
        // Zero means "not given": a missing flag, a flag as the last argument, or a value that
        // isn't a uint all yield 0, and then Audio.Hidden is left unset.
        return i >= 0 && i + 1 < args.Length && uint.TryParse(args[i + 1], out var pid) ? pid : 0;
    }

    /// <summary>The request's values, read with the same reader as the files it saves.</summary>
    private static T Read<T>(JsonElement? param) where T : class =>
        (param is { ValueKind: JsonValueKind.Object } x ? JsonSerializer.Deserialize<T>(x, Rpc.Json) : null)
            ?? throw new Plain("That couldn't be read. Try again.");

    /// <summary>Answer one request the interface made.</summary>
    public async Task<object?> Call(string method, JsonElement? param) => method switch
    {
        "wifi.get" => await Wifi.Get(),
        "wifi.set" => await Wifi.Set(Read<WifiSet>(param)),
        "bluetooth.get" => await Bluetooth.Get(),
        "bluetooth.set" => await Bluetooth.Set(Read<BtSet>(param)),
        "sound.get" => await Audio.GetAsync(),
        "sound.set" => await Set<SoundSet>(param, x => Audio.SetAsync(x)),
        "system.get" => await SystemStats.Get(),
        "system.about" => About(),
        "system.info" => await Task.Run(() => Info.Get(null, null)),
        "storage.get" => await Task.Run(StorageInfo.Get),
        "storage.cleanTemp" => await Task.Run(StorageInfo.CleanTemp),
        "storage.diskCleanup" => DiskCleanup(),
        "sensors.status" => await Task.Run(HelperSensors.Status),
        "sensors.setup" => await HelperSensors.Setup(),
        "autologon.status" => Autologon.Status(),
        "autologon.open" => await Autologon.Open(),
        "notifications.get" => await _notes.Get(),
        "notifications.set" => await _notes.Set(Read<NotificationsSet>(param)),
        "dns.get" => new DnsState { On = SecureDns.Recorded },
        "dns.set" => await SecureDns.Set(Read<DnsSet>(param).On),
        "power.run" => new Ack { Ok = PcPower.Run(Read<PowerAction>(param).Action) },

        // Search, so that a search for an app's name finds the app and opens it.
        "search.query" => await Search(param),
        "search.open" => Open(param),

        // The computer's applications, as the title bar's files' menu shows them.
        "apps.list" => await _apps.List(),
        "apps.icons" => await _apps.Icons(Read<AppsIconsAsk>(param)),
        "apps.target" => await _apps.Target(Read<GameId>(param).Id),
        "apps.launch" => _apps.Launch(Read<AppsLaunch>(param)),

        // The programs the computer has running in the background.
        "background.list" => await _apps.Background(OpenWindows.WindowPids()),
        "background.quit" => _apps.Quit(Read<AppExe>(param).Exe),
        "background.start" => Start(path: Read<AppExe>(param).Exe),

        // The screens the computer has, and the size, the refresh rate and the
        // orientation each one is running at.
        "displays.get" => await Task.Run(() => DisplayModes.ListFor(null, null)),
        "displays.change" => await Task.Run(() => DisplayModes.Change(Read<DisplayChange>(param))),

        _ => throw new Plain("That isn't something Bridge Desktop does yet.")
    };

    /// <summary>Apply the request's values and acknowledge it.</summary>
    private static async Task<Ack> Set<T>(JsonElement? param, Func<T, Task> set) where T : class
    {
        // Read throws before set runs, so a request without an object body never reaches the
        // setter and never gets Ok = true.
        await set(Read<T>(param));
        return new Ack { Ok = true };
    }

    private static Ack About()
    {
        SystemStats.About();
        return new Ack { Ok = true };
    }

    private static object? DiskCleanup()
    {
        StorageInfo.DiskCleanup();
        return null;
    }

    /// <summary>The apps whose names match the request's query, or none for an empty one.</summary>
    private async Task<object> Search(JsonElement? param)
    {
        var query = Text(param);
        // An empty or whitespace-only query returns an empty list without loading the app list.
        if (query.Length == 0) return new { results = Array.Empty<object>() };
        return new
        {
            results = AppSearch.Found(
                from a in (await _apps.List()).Apps select (a.Id, a.Name), query).Select(
                a => new { id = a.Id, name = a.Name, group = "App", keywords = "apps" })
        };
    }

    /// <summary>The query text the request carries, trimmed, or empty when it has none.</summary>
    private static string Text(JsonElement? param) =>
        param is { ValueKind: JsonValueKind.Object } x &&
        x.TryGetProperty("query", out var q) && q.ValueKind == JsonValueKind.String
            ? q.GetString()!.Trim()
            : "";

    /// <summary>Use the result the finder chose, which carries its id in the request.</summary>
    private Ack Open(JsonElement? param)
    {
        // A missing or non-string id becomes "", which is passed to Launch as is; its failure
        // reply is turned into a thrown message for the interface.
        var id = param is { ValueKind: JsonValueKind.Object } x &&
            x.TryGetProperty("id", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()!
                : "";
        var reply = _apps.Launch(new AppsLaunch { Id = id });
        return reply.Ok
            ? new Ack { Ok = true }
            : throw new Plain(reply.Error ?? "That app couldn't be opened.");
    }

    /// <summary>Start a program from its path, if the file is there.</summary>
    private AppsResult Start(string path)
    {
        // Checked here so a stale path gives a readable error instead of reaching StartTrayApps,
        // though the file can still vanish between this check and the start.
        if (!File.Exists(path))
            return new AppsResult
            {
                Ok = false,
                Error = "That app's program wasn't found. It may have been uninstalled."
            };
        // Goes through the tray-app starter with a one-item list, the same path used for saved
        // tray apps at startup, without the delay.
        _windows.StartTrayApps([path]);
        return new AppsResult { Ok = true };
    }
}
