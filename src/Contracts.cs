/*
 * Plain data classes that the interface's requests and answers are serialized to and from, with
 * settable properties and no behavior. String and list properties start empty rather than null, so
 * a freshly made answer carries empty values. Nullable properties mark values that may be unknown
 * or left out of a request. Result is the base for answers that can fail with a sentence.
 */
namespace Bridge.Desktop.Contracts;

// The requests the interface sends and the answers it gets, as the wire carries them (camelCase).

/// <summary>An answer that can fail with a sentence the user can act on.</summary>
public class Result
{
    /// <summary>
    /// Failed answers set Ok false together with an Error sentence; successful ones set only Ok.
    /// </summary>
    public bool Ok { get; set; }
    public string? Error { get; set; }
}

public sealed class AppsResult : Result;

public sealed class Ack
{
    public bool Ok { get; set; }
}

public sealed class WifiNetwork
{
    public string Ssid { get; set; } = "";
    public int Bars { get; set; }
    public bool Secured { get; set; }
}

public sealed class WifiState
{
    public bool Available { get; set; }
    public bool On { get; set; }
    public bool Blocked { get; set; }
    public bool Scanning { get; set; }
    public WifiNetwork? Connected { get; set; }
    public List<WifiNetwork> Networks { get; set; } = [];
    public string? Error { get; set; }
}

public sealed class WifiSet
{
    public string? Action { get; set; }
    public string? Ssid { get; set; }
    public string? Password { get; set; }
    public bool? On { get; set; }
}

public sealed class BtDevice
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool Connected { get; set; }
    public bool CanConnect { get; set; }
}

public sealed class BtState
{
    public bool Available { get; set; }
    public bool On { get; set; }
    public List<BtDevice> Devices { get; set; } = [];
}

public sealed class BtSet
{
    public string? Action { get; set; }
    public string? Id { get; set; }
    public bool? On { get; set; }
}

public sealed class SoundApp
{
    /// <summary>
    /// The audio session's process id; SoundSet.Pid uses the same id to change every session of
    /// that process.
    /// </summary>
    public uint Pid { get; set; }
    /// <summary>
    /// The session's display name, unless it is blank or starts with '@'; then the program's
    /// description, else its process name.
    /// </summary>
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
    /// <summary>
    /// From 0 to 1, rounded to two places when read, so 0.4567 is sent as 0.46.
    /// </summary>
    public double Volume { get; set; }
    public bool Muted { get; set; }
}

public sealed class SoundState
{
    public string Device { get; set; } = "";
    public double Volume { get; set; }
    public bool Muted { get; set; }
    public List<SoundApp> Apps { get; set; } = [];
}

/// <summary>No pid sets the master; a volume or mute left out stays as it is.</summary>
public sealed class SoundSet
{
    public uint? Pid { get; set; }
    /// <summary>
    /// Clamped to 0 to 1 before it is applied, so 1.4 sets full volume and -0.2 sets silence.
    /// </summary>
    public double? Volume { get; set; }
    public bool? Muted { get; set; }
}

public sealed class SystemState
{
    public double Cpu { get; set; }
    public string? CpuName { get; set; }
    public double? CpuTemp { get; set; }
    public ulong MemTotal { get; set; }
    public ulong MemUsed { get; set; }
    public string Disk { get; set; } = "";
    public long DiskTotal { get; set; }
    public long DiskFree { get; set; }
    public string? GpuName { get; set; }
    public double? Gpu { get; set; }
    public double? GpuTemp { get; set; }
}

public sealed class InfoView
{
    public string Bridge { get; set; } = "";
    public string WebView2 { get; set; } = "";
    public string Helper { get; set; } = "";
    public double MemoryMb { get; set; }
    public double Cpu { get; set; }
    public string Processor { get; set; } = "";
    public List<string> Graphics { get; set; } = [];
    public double RamGb { get; set; }
    public string Windows { get; set; } = "";
    public List<string> Displays { get; set; } = [];
}

public sealed class DriveUse
{
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public long Total { get; set; }
    public long Free { get; set; }
}

public sealed class FolderUse
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long? Size { get; set; }
}

public sealed class StorageView
{
    public List<DriveUse> Drives { get; set; } = [];
    public List<FolderUse> Folders { get; set; } = [];
}

public sealed class StorageClean
{
    public long Freed { get; set; }
    public int Count { get; set; }
}

public sealed class SensorsStatus
{
    public bool Ready { get; set; }
    public bool Helper { get; set; }
    public bool Restart { get; set; }
    public string? Error { get; set; }
}

public sealed class AutologonState
{
    public bool On { get; set; }
    /// <summary>
    /// Whether Autologon64.exe or Autologon.exe was found, first beside the app, then on the PATH.
    /// </summary>
    public bool Found { get; set; }
    /// <summary>
    /// Set only when opening the tool failed; On and Found still come from a fresh status read.
    /// </summary>
    public string? Error { get; set; }
}

public sealed class NotificationItem
{
    public int Id { get; set; }
    public string App { get; set; } = "";
    public string? Icon { get; set; }
    public string Time { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
}

public sealed class NotificationsState
{
    public string Access { get; set; } = "";
    public List<NotificationItem> Items { get; set; } = [];
}

public sealed class NotificationsSet
{
    public string? Action { get; set; }
    public int? Id { get; set; }
}

public sealed class DnsState
{
    public bool On { get; set; }
    public string? Error { get; set; }
}

public sealed class DnsSet
{
    public bool On { get; set; }
}

public sealed class PowerAction
{
    public string Action { get; set; } = "";
}

public sealed class AppItem
{
    /// <summary>
    /// The shortcut's full .lnk path; Launch opens it only if the current list still holds that
    /// exact id.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class AppList
{
    public List<AppItem> Apps { get; set; } = [];
}

public sealed class AppsIconsAsk
{
    public List<string> Ids { get; set; } = [];
}

public sealed class AppsLaunch
{
    public string Id { get; set; } = "";
}

public sealed class GameId
{
    public string Id { get; set; } = "";
}

/// <summary>A program by its file: asked to quit or start, or the one a shortcut points at.</summary>
public sealed class AppExe
{
    /// <summary>
    /// Empty when the shortcut can't be read or doesn't point at a local file.
    /// </summary>
    public string Exe { get; set; } = "";
}

public sealed class BackgroundApp
{
    /// <summary>
    /// Full program path, compared without case when quitting, so one row can stand for several
    /// processes.
    /// </summary>
    public string Exe { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Icon { get; set; }
}

public sealed class DisplayMode
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int Refresh { get; set; }
}

public sealed class DisplayView
{
    public string Device { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int Refresh { get; set; }
    /// <summary>
    /// In degrees: Windows' orientation step times 90, so 0, 90, 180 or 270.
    /// </summary>
    public int Orientation { get; set; }
    public bool Main { get; set; }
    /// <summary>
    /// One entry per distinct width, height and refresh, in the order Windows lists them, so modes
    /// that differ only in other fields such as color depth collapse into one.
    /// </summary>
    public List<DisplayMode> Modes { get; set; } = [];
}

/// <summary>The mode as the screen lists it; a portrait orientation swaps width and height.</summary>
public sealed class DisplayChange
{
    public string Device { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// In hertz and passed on unchecked, so a rate the screen lacks comes back as the
    /// pick-another-mode error.
    /// </summary>
    public int Refresh { get; set; }
    /// <summary>
    /// Anything but 0, 90, 180 or 270 is refused before any screen is read.
    /// </summary>
    public int Orientation { get; set; }
}
