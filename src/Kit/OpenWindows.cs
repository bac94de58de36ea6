using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Kit.Services;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Win32;

/// The desktop's programs: which ones have a window, and starting the tray apps.
internal sealed class OpenWindows
{
    /// <summary>The screen and scale callbacks serve window placement, which this back end doesn't do.</summary>
    public OpenWindows(Func<int> screen, Func<float> scale)
    {
    }

    /// <summary>Starts each program that is there and isn't running yet, so a second start doesn't open a second copy.</summary>
    public void StartTrayApps(IEnumerable<string> exes)
    {
        foreach (var exe in exes)
        {
            if (!File.Exists(exe) || Running(exe)) continue;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(exe)
                    { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" });
            }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                Log.Error("tray app " + Path.GetFileName(exe), e);
            }
        }
    }

    static bool Running(string exe) =>
        Apps.Programs().Any(p => string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase));

    /// <summary>The pids that own a visible top-level window.</summary>
    public static HashSet<int> WindowPids()
    {
        var pids = new HashSet<int>();
        EnumWindows((h, _) =>
        {
            if (IsWindowVisible(h) && GetWindowThreadProcessId(h, out var pid) != 0) pids.Add((int)pid);
            return true;
        }, 0);
        return pids;
    }

    delegate bool WindowProc(nint h, nint l);

    [DllImport("user32.dll")] static extern bool EnumWindows(WindowProc f, nint l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(nint h);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
}
