/*
 * Reads and changes screen modes through user32. ListFor walks the adapters attached to the
 * desktop, reads each one's current mode and gathers its distinct modes. Change applies one of
 * those modes with an orientation and saves it in the registry. Both rely on the sized structs
 * made by NewMode and NewDevice, and report problems as a Result sentence or an empty list.
 */
using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;

namespace Bridge.Kit.Win32;

/// The screens and the modes each offers, through user32's display settings.
internal static class DisplayModes
{
    /// <summary>
    /// As the mode index it makes EnumDisplaySettingsW read the mode in use now, not one from the
    /// list.
    /// </summary>
    const int CurrentSettings = -1;
    const uint AttachedToDesktop = 1, PrimaryDevice = 4;

    /// <summary>Every attached screen, or only the one a device name or monitor handle names.</summary>
    public static List<DisplayView> ListFor(string? device, nint? monitor)
    {
        // A monitor handle wins over a device name: it is turned into the device name of the
        // screen it is on.
        if (monitor is { } m)
        {
            var mi = new MONITORINFOEXW { cbSize = Marshal.SizeOf<MONITORINFOEXW>(), szDevice = "" };
            // An unknown handle gives an empty list rather than every screen.
            if (!GetMonitorInfoW(m, ref mi)) return [];
            device = mi.szDevice;
        }
        var list = new List<DisplayView>();
        var dd = NewDevice();
        // Windows fills dd in place, so each index gets a fresh struct with its size set; the loop
        // stops at the first index with no device.
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref dd, 0); i++, dd = NewDevice())
        {
            if ((dd.StateFlags & AttachedToDesktop) == 0 || (device is not null && dd.DeviceName != device)) continue;
            var now = NewMode();
            if (!EnumDisplaySettingsW(dd.DeviceName, CurrentSettings, ref now)) continue;
            // Orientation arrives as a step from 0 to 3 and is sent in degrees, so step 1 becomes
            // 90.
            var view = new DisplayView
            {
                Device = dd.DeviceName,
                Width = (int)now.dmPelsWidth,
                Height = (int)now.dmPelsHeight,
                Refresh = (int)now.dmDisplayFrequency,
                Orientation = (int)now.dmDisplayOrientation * 90,
                Main = (dd.StateFlags & PrimaryDevice) != 0,
            };
            var mode = NewMode();
            // Indices run from 0 until the call fails; a 1920 × 1080 at 60 Hz mode listed in two
            // color depths is added once.
            for (int j = 0; EnumDisplaySettingsW(dd.DeviceName, j, ref mode); j++, mode = NewMode())
                if (!view.Modes.Any(x => x.Width == mode.dmPelsWidth && x.Height == mode.dmPelsHeight && x.Refresh == mode.dmDisplayFrequency))
                    view.Modes.Add(new DisplayMode { Width = (int)mode.dmPelsWidth, Height = (int)mode.dmPelsHeight, Refresh = (int)mode.dmDisplayFrequency });
            list.Add(view);
        }
        return list;
    }

    /// <summary>Applies a mode the screen lists, turned as asked: a portrait turn swaps its width and height.</summary>
    public static Result Change(DisplayChange c)
    {
        var mode = NewMode();
        if (c.Orientation is not (0 or 90 or 180 or 270)) return Fail("A screen turns by 0, 90, 180 or 270 degrees. Pick one of those.");
        // Starting from the current mode keeps the fields not set below as they are.
        if (!EnumDisplaySettingsW(c.Device, CurrentSettings, ref mode))
            return Fail("That screen wasn't found. Check that it's connected, then try again.");
        // Worked through, a 1920 × 1080 mode turned 90 degrees is set as 1080 wide and 1920 high,
        // and 270 becomes step 3.
        var portrait = c.Orientation is 90 or 270;
        mode.dmPelsWidth = (uint)(portrait ? c.Height : c.Width);
        mode.dmPelsHeight = (uint)(portrait ? c.Width : c.Height);
        mode.dmDisplayFrequency = (uint)c.Refresh;
        mode.dmDisplayOrientation = (uint)(c.Orientation / 90);
        mode.dmFields = 0x80000 | 0x100000 | 0x400000 | 0x80; // DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_DISPLAYORIENTATION
        // Windows' codes: 0 is success, 1 means a restart is needed, -2 means the mode isn't
        // supported; any other code gets the general sentence.
        return ChangeDisplaySettingsExW(c.Device, ref mode, 0, 1 /*CDS_UPDATEREGISTRY*/, 0) switch
        {
            0 => new Result { Ok = true },
            1 => Fail("The screen changed; restart the PC to finish."),
            -2 => Fail($"That screen can't show {c.Width} × {c.Height} at {c.Refresh} Hz. Pick another mode."),
            _ => Fail("Windows didn't change the screen. Try again."),
        };
    }

    static Result Fail(string why) => new() { Ok = false, Error = why };

    static DISPLAY_DEVICEW NewDevice() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICEW>(), DeviceName = "", DeviceString = "", DeviceID = "", DeviceKey = "" };

    /// <summary>
    /// dmSize must hold the marshalled size before each EnumDisplaySettingsW call, so every read
    /// starts from a fresh struct.
    /// </summary>
    static DEVMODEW NewMode() => new() { dmSize = (ushort)Marshal.SizeOf<DEVMODEW>(), dmDeviceName = "", dmFormName = "" };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICEW dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettingsW(string device, int mode, ref DEVMODEW dm);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int ChangeDisplaySettingsExW(string device, ref DEVMODEW dm, nint window, uint flags, nint param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfoW(nint monitor, ref MONITORINFOEXW mi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICEW
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>The display half of DEVMODEW's unions; 220 bytes, as Windows has it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODEW
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MONITORINFOEXW
    {
        /// <summary>
        /// Must be the size of this extended struct so that Windows also fills szDevice.
        /// </summary>
        public int cbSize;
        public int Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint dwFlags;
        /// <summary>
        /// The device name GetMonitorInfoW fills in, matched against DISPLAY_DEVICEW.DeviceName in
        /// ListFor.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }
}
