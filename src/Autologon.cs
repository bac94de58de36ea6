using System.ComponentModel;
using System.Diagnostics;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Storage;
using Microsoft.Win32;

namespace Bridge.Desktop;

/// Automatic sign-in. Windows keeps the password for it in LSA secrets, so the turning on and off
/// is left to Sysinternals' Autologon; this only reads the switch and opens the tool.
internal static class Autologon
{
    const string Winlogon = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

    public static AutologonState Status() => new()
    {
        On = Registry.GetValue(Winlogon, "AutoAdminLogon", null)?.ToString() == "1",
        Found = Tool() is not null,
    };

    /// <summary>Blocks until the user closes Autologon, since only then is the new state known.</summary>
    public static async Task<AutologonState> Open()
    {
        if (Tool() is not { } exe)
            return Failed("Autologon isn't on this PC. Get it from Microsoft's Sysinternals, then try again.");
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })
                          ?? throw new InvalidOperationException("didn't start");
            await p.WaitForExitAsync();
            return Status();
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Log.Error("autologon: opening it", e);
            return Failed("Couldn't open Autologon. Try again.");
        }
    }

    static AutologonState Failed(string why)
    {
        var s = Status();
        s.Error = why;
        return s;
    }

    /// <summary>The 64-bit build first; beside the app, then on the PATH.</summary>
    static string? Tool() =>
        (from name in new[] { "Autologon64.exe", "Autologon.exe" }
         from dir in new[] { AppContext.BaseDirectory }.Concat(
             (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
         let path = Path.Combine(dir, name)
         where File.Exists(path)
         select path).FirstOrDefault();
}
