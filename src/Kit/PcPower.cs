using System.ComponentModel;
using System.Diagnostics;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Services;

/// The power menu: Windows' own programs do each, as the Start menu's buttons do.
internal static class PcPower
{
    /// <summary>False for an action it doesn't know or a program that won't start.</summary>
    public static bool Run(string action)
    {
        (string Exe, string Args)? run = action switch
        {
            "shutdown" => ("shutdown.exe", "/s /t 0"),
            "restart" => ("shutdown.exe", "/r /t 0"),
            "signout" => ("shutdown.exe", "/l"),
            "sleep" => ("rundll32.exe", "powrprof.dll,SetSuspendState 0,1,0"),
            "lock" => ("rundll32.exe", "user32.dll,LockWorkStation"),
            _ => null,
        };
        if (run is not { } r) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(r.Exe, r.Args) { UseShellExecute = false, CreateNoWindow = true });
            return p is not null;
        }
        catch (Win32Exception e)
        {
            Log.Error("power: " + action, e);
            return false;
        }
    }
}
