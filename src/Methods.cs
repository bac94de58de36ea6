/*
 * Defines the desktop bridge's IPC method names as string constants, each in lowercase
 * "area.action" form, covering sound, network, apps, storage, displays, power, DNS, sensors,
 * notifications and autologon.
 */
namespace Bridge.Desktop;

/// <summary>
/// Sealed with a private constructor, so it only serves as a holder for its constants and any it
/// inherits from Bridge.Kit.Ipc.Methods.
/// </summary>
public sealed class Methods: Bridge.Kit.Ipc.Methods
{
    /// <summary>
    /// These values are const, so other assemblies compile them in; after changing a string,
    /// rebuild those callers too.
    /// </summary>
    public const string SoundGet = "sound.get";
    public const string SoundSet = "sound.set";
    public const string WifiGet = "wifi.get";
    public const string WifiSet = "wifi.set";
    public const string BluetoothGet = "bluetooth.get";
    public const string BluetoothSet = "bluetooth.set";
    public const string SystemGet = "system.get";
    public const string SystemAbout = "system.about";
    public const string AppsList = "apps.list";
    public const string AppsIcons = "apps.icons";
    public const string AppsLaunch = "apps.launch";
    public const string BackgroundList = "background.list";
    public const string BackgroundQuit = "background.quit";
    public const string SystemInfo = "system.info";
    public const string StorageGet = "storage.get";
    /// <summary>
    /// Multi-word actions use camelCase, as in diskCleanup below, so keep that exact casing when
    /// matching on these strings.
    /// </summary>
    public const string StorageCleanTemp = "storage.cleanTemp";
    public const string StorageDiskCleanup = "storage.diskCleanup";
    public const string DisplaysGet = "displays.get";
    public const string DisplaysChange = "displays.change";
    public const string BackgroundStart = "background.start";
    public const string AppsTarget = "apps.target";
    public const string PowerRun = "power.run";
    public const string DnsGet = "dns.get";
    public const string DnsSet = "dns.set";
    public const string SensorsStatus = "sensors.status";
    public const string SensorsSetup = "sensors.setup";
    public const string NotificationsGet = "notifications.get";
    public const string NotificationsSet = "notifications.set";
    public const string AutologonStatus = "autologon.status";
    public const string AutologonOpen = "autologon.open";

    private Methods()
    {
    }
}
