using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;
using Microsoft.Win32;
using Vortice.DXGI;

namespace Bridge.Desktop;

/// About this computer: what's running (memory and CPU summed over Bridge's own processes),
/// what's in it (adapters from DXGI, displays from USER32, both read without creating a device),
/// and the Windows these run on.
internal static class Info
{
    /// CPU needs two samples: the figure is the change in processor time between calls.
    static TimeSpan _cpuWas;
    static DateTime _at;

    /// <param name="webView2">Runtime version, null when there is none.</param>
    /// <param name="bridge">This Bridge's version.</param>
    public static InfoView Get(string? webView2, string bridge)
    {
        var mine = BridgeProcesses();
        long memory = mine.Sum(p => { try { return p.WorkingSet64; } catch { return 0L; } });
        var time = mine.Aggregate(TimeSpan.Zero, (t, p) => { try { return t + p.TotalProcessorTime; } catch { return t; } });

        double cpu = 0;
        // _at starts as default, so the first call reports 0 and only sets the baseline.
        if (_at != default) // no delta on the first call, so no figure rather than a made-up one
        {
            // Processor time over wall time, split across all cores. 500 ms of CPU in 1000 ms on 4
            // cores gives 12.5%.
            cpu = (time - _cpuWas).TotalMilliseconds /
                  Math.Max(1, (DateTime.UtcNow - _at).TotalMilliseconds) / Environment.ProcessorCount * 100;
        }
        _cpuWas = time;
        _at = DateTime.UtcNow;
        // Disposed only after both sums, since both read from these handles.
        foreach (var p in mine) p.Dispose();

        const string win = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Builds of 22000 and above are treated as Windows 11; a missing build number reads as 0,
        // so Windows 10.
        int build = int.TryParse(ReadRegistry(win, "CurrentBuildNumber"), out var b) ? b : 0;
        var windows = $"{(build >= 22000 ? "Windows 11" : "Windows 10")} {ReadRegistry(win, "EditionID")} " +
                      $"{ReadRegistry(win, "DisplayVersion")} (build {build}.{ReadRegistry(win, "UBR")})";

        string helper = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Bridge.Helper", "ImagePath", null) is null ? "Not installed"
            : Process.GetProcessesByName("Bridge.Helper").Length > 0 ? "Running" : "Installed, stopped";

        return new InfoView
        {
            Bridge = bridge ?? "",
            WebView2 = webView2 ?? "",
            Helper = helper,
            MemoryMb = Math.Round(memory / 1048576.0),
            Cpu = Math.Round(cpu, 1),
            Processor = ReadRegistry(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")?.Trim() ?? "",
            Graphics = Gpus(),
            RamGb = Math.Round(TotalRam() / 1073741824.0),
            Windows = windows,
            Displays = Displays(),
        };
    }

    /// The Desktop, and each WebView2 process whose parent chain leads back to it.
    static List<Process> BridgeProcesses()
    {
        var self = Process.GetCurrentProcess();
        var list = new List<Process> { self };
        foreach (var p in Process.GetProcessesByName("msedgewebview2"))
        {
            // A readable MainModule keeps out processes this one can't open. Matched processes
            // skip the Dispose below, because Get disposes them later.
            try { if (p.MainModule?.FileName is not null && ParentChain(p.Id).Contains(self.Id)) { list.Add(p); continue; } }
            catch { /* no path or no access */ }
            p.Dispose();
        }
        return list;
    }

    /// Pids of the process and its ancestors, six at most.
    static HashSet<int> ParentChain(int pid)
    {
        var chain = new HashSet<int>();
        while (pid > 0 && chain.Add(pid) && chain.Count < 6) pid = Parent(pid);
        return chain;
    }

    /// The parent's pid, from InheritedFromUniqueProcessId; 0 when it can't be read.
    static int Parent(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            var info = new PROCESS_BASIC_INFORMATION();
            // Information class 0 is ProcessBasicInformation, whose layout is
            // PROCESS_BASIC_INFORMATION below.
            return NtQueryInformationProcess(p.Handle, 0, ref info, Marshal.SizeOf(info), out _) == 0
                ? (int)info.InheritedFromUniqueProcessId : 0;
        }
        catch { return 0; }
    }

    /// Software adapters (the basic render driver, CPU rendering under a remote session) are
    /// skipped: they aren't part of the computer's hardware.
    static List<string> Gpus()
    {
        var list = new List<string>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using (adapter)
                {
                    var d = adapter.Description1;
                    // The same adapter name can be listed more than once; each name appears only
                    // once here.
                    if ((d.Flags & AdapterFlags.Software) == 0 && !list.Contains(d.Description)) list.Add(d.Description);
                }
            }
        }
        catch { }
        return list;
    }

    static List<string> Displays()
    {
        var list = new List<string>();
        int n = 0;
        EnumDisplayMonitors(0, 0, (m, _, _, _) =>
        {
            // cbSize 40 is the size of MONITORINFO: 4 + 16 + 16 + 4 bytes.
            var mi = new MONITORINFO { cbSize = 40 };
            GetMonitorInfoW(m, ref mi);
            list.Add($"Display {++n} · {mi.rcMonitor.Right - mi.rcMonitor.Left} × {mi.rcMonitor.Bottom - mi.rcMonitor.Top}" +
                     ((mi.dwFlags & 1) != 0 ? " · main" : ""));
            return true;
        }, 0);
        return list;
    }

    static ulong TotalRam()
    {
        // dwLength 64 is the size of MEMORYSTATUSEX: two uints plus seven ulongs. If the call
        // fails, the total stays 0.
        var m = new MEMORYSTATUSEX { dwLength = 64 };
        GlobalMemoryStatusEx(ref m);
        return m.ullTotalPhys;
    }

    internal static string? ReadRegistry(string key, string name) => Registry.GetValue(key, name, null)?.ToString();

    delegate bool MonitorProc(nint m, nint dc, nint r, nint l);

    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint dc, nint clip, MonitorProc f, nint l);

    [DllImport("user32.dll")] static extern bool GetMonitorInfoW(nint m, ref MONITORINFO mi);

    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(nint h, int cls, ref PROCESS_BASIC_INFORMATION info, int size, out int ret);

    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_BASIC_INFORMATION
    {
        public nint ExitStatus, PebBaseAddress, AffinityMask, BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}
