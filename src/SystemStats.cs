using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;
using Microsoft.Win32;

namespace Bridge.Desktop;

// Overview's gauges: CPU percent over the last poll interval, RAM used, and
// the system drive's usage. The first sample has no interval to compare
// against, so Get() measures one up front.
static class SystemStats
{
    [StructLayout(LayoutKind.Sequential)] struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    static (ulong Idle, ulong Total)? _last;

    public static async Task<SystemState> Get()
    {
        var st = new SystemState();

        // The first call has no previous sample, so it takes one and waits 250 ms to get a usable
        // interval; later calls measure since the previous call.
        if (_last is null)
        {
            _last = Times();
            await Task.Delay(250);
        }
        var now = Times();
        var (idle, total) = _last.Value;
        // Busy share of the interval. Idle up 750 and total up 1000 gives 0.25. A non-advancing
        // total reads as 0 instead of dividing by zero.
        st.Cpu = now.Total > total
            ? Math.Clamp(1 - (double)(now.Idle - idle) / (now.Total - total), 0, 1)
            : 0;
        _last = now;

        st.CpuName = _cpuName ??= CpuName();

        // GlobalMemoryStatusEx requires dwLength set to the struct size before the call.
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (GlobalMemoryStatusEx(ref mem))
        {
            st.MemTotal = mem.ullTotalPhys;
            st.MemUsed  = mem.ullTotalPhys - mem.ullAvailPhys;
        }

        // The system drive, not a fixed C:. Falls back to C:\ only if no root can be found.
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
        var drive = new DriveInfo(root);
        st.Disk      = root.TrimEnd('\\');
        st.DiskTotal = drive.TotalSize;
        st.DiskFree  = drive.AvailableFreeSpace;

        // GPU and the two temperatures.
        (st.GpuName, st.Gpu, st.GpuTemp) = await Task.Run(Sensors.Gpu);
        st.CpuTemp = await Task.Run(Sensors.CpuTemp);

        return st;
    }

    public static void About()
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:about") { UseShellExecute = true });
    }

    static (ulong Idle, ulong Total) Times()
    {
        GetSystemTimes(out var idle, out var kernel, out var user);
        // Kernel time already contains idle time, so kernel + user is the whole interval and idle
        // must not be added again.
        return (idle, kernel + user);   // kernel includes idle
    }

    // "ProcessorNameString" out of the registry, tidied: "AMD Ryzen 9 5900XT 16-Core
    // Processor" becomes "Ryzen 9 5900XT". Once, since the name can't change.
    static string? _cpuName;

    static string CpuName()
    {
        var raw = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                                     "ProcessorNameString", "") as string ?? "").Trim();
        // "Core(TM) " becomes "Core " rather than vanishing, so "Core(TM) i5" stays "Core i5".
        foreach (var x in new[] { "AMD ", "Intel(R) ", "Core(TM) ", "(R)", "(TM)", " CPU" })
            raw = raw.Replace(x, x == "Core(TM) " ? "Core " : "");   // a hybrid "Core i5" should stay a name
        var at = raw.IndexOf('@');          // the clock after "@" is not the CPU's name
        if (at > 0) raw = raw[..at];
        var i = raw.IndexOf("-Core", StringComparison.OrdinalIgnoreCase);
        // Cuts at the space before the count, so "5900XT 16-Core Processor" becomes "5900XT".
        // Needs the space to exist before "-Core".
        if (i > 0 && raw.LastIndexOf(' ', i) > 0) raw = raw[..raw.LastIndexOf(' ', i)];   // "Ryzen 9 5900XT" from "... 5900XT 16-Core Processor"
        return raw.Replace(" Processor", "").Trim();
    }
}
