/*
 * Reports the PC's Bluetooth state and carries out user actions on it. Get checks the radio, then
 * merges remembered Classic devices from the Win32 search with paired LE devices from WinRT, drops
 * repeated names and sorts connected devices first. Set dispatches on an action string: opening
 * the Settings pairing page, switching a Classic device's services for connect or disconnect, or
 * switching the radio. Both log exceptions and turn them into a partial state or a failed Result,
 * so callers get a value rather than an exception.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace Bridge.Desktop;

/// <summary>
/// The PC's Bluetooth.
/// Reading it is WinRT: the paired LE list is `DeviceInformation`, the radio's
/// switch is `Radio`, and whether a given LE device is actually *connected* is
/// `BluetoothLEDevice.ConnectionStatus`. Remembered Classic devices come from
/// the Win32 device search in `bthprops.cpl`.
/// Acting on a device is `bthprops.cpl` too: WinRT has no toggle for
/// "this device, send or receive audio", so the device's services are
/// switched on or off with `BluetoothSetServiceState`.
/// </summary>
internal static class Bluetooth
{
    /// <summary>
    /// Tried one by one by SetServices, so a device that offers only some of these services can
    /// still be switched.
    /// </summary>
    private static readonly Guid[] Services =
    [
        new("0000110b-0000-1000-8000-00805f9b34fb"),  // A2DP  sink    — music sent back
        new("0000111e-0000-1000-8000-00805f9b34fb"),  // Handsfree
        new("00001108-0000-1000-8000-00805f9b34fb"),  // HSP   headset
        new("0000110e-0000-1000-8000-00805f9b34fb"),  // AVRCP remote
        new("00001124-0000-1000-8000-00805f9b34fb"),  // HID   keyboards, gamepads
    ];

    /// <summary>
    /// Null covers both "no Bluetooth radio" and any exception; Get and Set treat null as "not
    /// available".
    /// </summary>
    private static async Task<Radio?> RadioOf()
    {
        try
        {
            // The access result is ignored; the radio list is read whatever it returns.
            await Radio.RequestAccessAsync();
            return (await Radio.GetRadiosAsync()).FirstOrDefault(r => r.Kind == RadioKind.Bluetooth);
        }
        catch { return null; }   // no adapter, or the user said no
    }

    public static async Task<BtState> Get()
    {
        var state = new BtState();
        try
        {
            var radio = await RadioOf();
            state.Available = radio != null;
            state.On = radio?.State == RadioState.On;
            // With the radio off, Devices stays empty and the Win32 search is never run.
            if (!state.On) return state;

            // The Win32 search blocks, so it runs on the thread pool. Classic devices go in first,
            // so a Classic entry wins over an LE entry with the same name.
            state.Devices.AddRange(await Task.Run(Remembered));

            // DeviceInformation tells us the kind of device; BluetoothLEDevice
            // tells us the truth about connectedness. Merging the two gives both.
            var known = state.Devices.Select(d => d.Name)
                                     .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var paired = await DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
            foreach (var p in paired)
            {
                // known.Add both tests and records the name, so LE devices repeating a Classic
                // name, or an earlier LE name, are skipped case-insensitively.
                if (string.IsNullOrWhiteSpace(p.Name) || !known.Add(p.Name)) continue;
                bool connected;
                try
                {
                    using var le = await BluetoothLEDevice.FromIdAsync(p.Id);
                    // FromIdAsync can give null; the null-conditional then makes connected false.
                    connected = le?.ConnectionStatus == BluetoothConnectionStatus.Connected;
                }
                catch { connected = false; }

                state.Devices.Add(new()
                {
                    Id           = p.Id,
                    Name         = p.Name,
                    Kind         = KindFromName(p.Name, "other"),
                    Connected    = connected,
                    CanConnect   = false,     // Windows controls LE devices' link itself
                });
            }
            // Connected devices first, then by name. Example: [Bose off, Alpha on, Corne on]
            // becomes Alpha, Corne, Bose.
            state.Devices.Sort((x, y) =>
                x.Connected == y.Connected ? string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase)
                                           : x.Connected ? -1 : 1);
        }
        catch (Exception e)
        {
            Kit.Storage.Log.Error("bluetooth: reading", e);
        }
        return state;
    }

    /// Remembered classic devices, off bluetooth_find.
    private static List<BtDevice> Remembered()
    {
        var list = new List<BtDevice>();
        // Unknown devices and a fresh inquiry stay off, so only devices Windows already knows are
        // listed.
        var p = new BLUETOOTH_DEVICE_SEARCH_PARAMS
        {
            dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_SEARCH_PARAMS>(),
            fReturnRemembered = true, fReturnConnected = true, fReturnAuthenticated = true,
        };
        var info = NewInfo();
        var h = BluetoothFindFirstDevice(ref p, ref info);
        // A zero handle means nothing was found (or the search failed); there is no handle to
        // close.
        if (h == 0) return list;
        try
        {
            do
            {
                // In a do-while, continue still runs BluetoothFindNextDevice, so the struct is
                // reset first.
                if (string.IsNullOrWhiteSpace(info.szName)) { info = NewInfo(); continue; }
                // Connected but neither remembered nor authenticated devices are left out. The Id
                // is the address as 12 uppercase hex digits (e.g. 0x001A7DDA7113 becomes
                // "001A7DDA7113"), which SetServices parses back.
                if (info.fRemembered || info.fAuthenticated)
                    list.Add(new BtDevice
                    {
                        Id         = info.Address.ToString("X12"),   // 48 bits: fits in a JS number
                        Name       = info.szName,
                        Kind       = KindFromClass(info.ulClassofDevice, info.szName),
                        Connected  = info.fConnected,
                        CanConnect = true,
                    });
                // Each call needs a fresh struct with dwSize set.
                info = NewInfo();
            } while (BluetoothFindNextDevice(h, ref info));
        }
        finally { BluetoothFindDeviceClose(h); }
        return list;
    }

    /// Class-of-device: major class 4 is audio, 5 peripherals.  Its minor
    /// class then says what *kind* — that's how a headset is told from a
    /// speaker, and a game controller from a keyboard.
    private static string KindFromClass(uint cod, string name)
    {
        // Major class is bits 8–12, minor bits 2–7. Example: 0x240404 gives major 4, minor 1, so
        // "headset"; 0x002540 gives major 5, minor 0x10, so "keyboard".
        uint major = (cod >> 8) & 0x1F, minor = (cod >> 2) & 0x3F;
        return major switch
        {
            4 => minor is 1 or 2 or 6 ? "headset" : "speaker",
            5 => (minor & 0x0F) is 1 or 2 ? "controller"
               : (minor & 0x10) != 0 ? "keyboard"
               : (minor & 0x20) != 0 ? "mouse"
               : KindFromName(name, "other"),
            2 => "phone",
            1 => "computer",
            _ => KindFromName(name, "other"),
        };
    }

    /// <summary>
    /// Checks run in this order and the first match wins: "Gamepad Headset" is a controller, and
    /// "head" also catches "headphones". The name must not be null.
    /// </summary>
    private static string KindFromName(string name, string fallback)
    {
        string n = name.ToLowerInvariant();
        if (n.Contains("controller") || n.Contains("gamepad")) return "controller";
        if (n.Contains("buds") || n.Contains("pods") || n.Contains("head"))  return "headset";
        if (n.Contains("keys") || n.Contains("keyboard"))  return "keyboard";
        if (n.Contains("mouse"))                           return "mouse";
        if (n.Contains("speaker") || n.Contains("soundbar")) return "speaker";
        return fallback;
    }

    /// <summary>
    /// Any action other than these three, or connect and disconnect without an Id, ends at "Unknown
    /// Bluetooth action".
    /// </summary>
    public static async Task<Result> Set(BtSet s)
    {
        try
        {
            switch (s.Action)
            {
                case "add":                                  // the Settings pairing list
                    Process.Start(new ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true });
                    return Ok();

                case "connect":
                case "disconnect":
                    if (s.Id == null) break;
                    bool on = s.Action == "connect";
                    // Runs the whole Win32 search again only to name the device in the error
                    // message. The match is an exact string match, so the Id must be in the
                    // uppercase form Remembered produces.
                    var first = (await Task.Run(Remembered)).FirstOrDefault(d => d.Id == s.Id);
                    string name = first?.Name ?? "the device";
                    // A malformed Id makes ulong.Parse throw inside the task; the exception comes
                    // back through the await and is caught below.
                    return await Task.Run(() => SetServices(s.Id, on))
                        ? Ok() : Fail($"Couldn't {s.Action} {name}. Make sure it's on and nearby, then try again.");

                case "power":
                    var radio = await RadioOf();
                    if (radio == null)
                        return Fail("This PC's Bluetooth wasn't found. Check that it's turned on in Windows.");
                    // A missing On counts as off.
                    return await radio.SetStateAsync(s.On == true ? RadioState.On : RadioState.Off) == RadioAccessStatus.Allowed
                        ? Ok() : Fail("Couldn't turn Bluetooth " + (s.On == true ? "on" : "off"));
            }
            return Fail("Unknown Bluetooth action");
        }
        catch (Exception e)
        {
            Kit.Storage.Log.Error("bluetooth: " + s.Action, e);
            return Fail("Bluetooth didn't respond. Turn it off and on, then try again.");
        }
    }

    /// Switches the audio, remote and HID services of a remembered device
    /// on or off. True when at least one of them took the new state.
    private static bool SetServices(string address, bool on)
    {
        // Only the address is filled in here; BluetoothGetDeviceInfo fills the rest, and a nonzero
        // return means the device wasn't found.
        var info = NewInfo();
        info.Address = ulong.Parse(address, System.Globalization.NumberStyles.HexNumber);
        if (BluetoothGetDeviceInfo(0, ref info) != 0) return false;
        bool any = false;
        foreach (var g in Services)
        {
            // A foreach variable can't be passed by ref, so it is copied.
            var svc = g;
            // 0x1 = BLUETOOTH_SERVICE_ENABLE, 0x0 = BLUETOOTH_SERVICE_DISABLE
            if (BluetoothSetServiceState(0, ref info, ref svc, on ? 1u : 0u) == 0) any = true;
        }
        // A partial success still counts as success.
        return any;
    }

    private static Result Ok() => new() { Ok = true };
    private static Result Fail(string why) => new() { Ok = false, Error = why };

    /// <summary>
    /// Sets dwSize, which the native calls need, and a non-null name for marshalling.
    /// </summary>
    private static BLUETOOTH_DEVICE_INFO NewInfo() => new()
    {
        dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>(),
        szName = "",
    };

    /// <summary>
    /// Handles are pointer-sized; the search handle must be passed to BluetoothFindDeviceClose.
    /// </summary>
    [DllImport("bthprops.cpl", CharSet = CharSet.Unicode)]
    private static extern nint BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS p, ref BLUETOOTH_DEVICE_INFO info);
    [DllImport("bthprops.cpl", CharSet = CharSet.Unicode)]
    private static extern bool BluetoothFindNextDevice(nint h, ref BLUETOOTH_DEVICE_INFO info);
    [DllImport("bthprops.cpl")]
    private static extern bool BluetoothFindDeviceClose(nint h);
    [DllImport("bthprops.cpl", CharSet = CharSet.Unicode)]
    private static extern int BluetoothGetDeviceInfo(nint radio, ref BLUETOOTH_DEVICE_INFO info);
    [DllImport("bthprops.cpl")]
    private static extern int BluetoothSetServiceState(nint radio, ref BLUETOOTH_DEVICE_INFO info, ref Guid service, uint flags);

    /// <summary>
    /// The field order and types must match the native struct, since dwSize is taken from this
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BLUETOOTH_DEVICE_INFO
    {
        public int    dwSize;
        public ulong  Address;
        public uint   ulClassofDevice;
        [MarshalAs(UnmanagedType.Bool)] public bool fConnected;
        [MarshalAs(UnmanagedType.Bool)] public bool fRemembered;
        [MarshalAs(UnmanagedType.Bool)] public bool fAuthenticated;
        public SYSTEMTIME stLastSeen;
        public SYSTEMTIME stLastUsed;
        /// <summary>
        /// The name is held inline as 248 UTF-16 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)] public string szName;
    }
    /// <summary>
    /// cTimeoutMultiplier and hRadio keep their default of zero.
    /// </summary>
    private struct BLUETOOTH_DEVICE_SEARCH_PARAMS
    {
        public int  dwSize;
        [MarshalAs(UnmanagedType.Bool)] public bool fReturnAuthenticated;
        [MarshalAs(UnmanagedType.Bool)] public bool fReturnRemembered;
        [MarshalAs(UnmanagedType.Bool)] public bool fReturnUnknown;
        [MarshalAs(UnmanagedType.Bool)] public bool fReturnConnected;
        [MarshalAs(UnmanagedType.Bool)] public bool fIssueInquiry;
        public byte cTimeoutMultiplier;
        public nint hRadio;
    }
    /// <summary>
    /// Kept only so that szName lands at the right offset; these values are never read.
    /// </summary>
    private struct SYSTEMTIME { public ushort y, mo, dow, d, h, mi, s, ms; }
}
