/*
 * Undoes the app's changes to Windows on uninstall, in a fixed order: encrypted DNS is switched
 * off only if it was recorded as switched on, the helper service is removed only if its registry
 * key exists, then the user is asked about automatic sign-in. The first two relaunch a program
 * with administrator rights through Elevated, which waits and logs the outcome; the expected
 * failures are logged rather than thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Bridge.Desktop;

// What has to be taken down on uninstall: encrypted DNS put back, the
// helper's service removed, and automatic sign-in offered off.
static class Uninstall
{
    const string HelperService = @"SYSTEM\CurrentControlSet\Services\Bridge.Helper";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(nint window, string text, string caption, uint type);

    public static void PutWindowsBack()
    {
        Bridge.Kit.Storage.Log.Info("uninstall: putting Windows back");
        PutDnsBack();
        RemoveHelper();
        AskAboutSignIn();
    }

    // If Windows signs in by itself, ask whether to switch that off;
    // Microsoft's Autologon does the disabling.
    static void AskAboutSignIn()
    {
        try
        {
            var status = Autologon.Status();
            if (!status.On) return;                 // they left it off, or never turned it on
            // Sign-in is on but the Autologon tool wasn't found, so nothing here can switch it
            // off; a warning is all that happens.
            if (!status.Found)
            {
                Bridge.Kit.Storage.Log.Warn("uninstall: automatic sign-in is on and Autologon isn't on this PC; left as it is");
                return;
            }
            const uint question = 0x4 /*YESNO*/ | 0x20 /*ICONQUESTION*/ | 0x10000 /*SETFOREGROUND*/ | 0x40000 /*TOPMOST*/;
            // Any answer other than Yes, including a failed message box, leaves sign-in as it is.
            if (MessageBoxW(0,
                "Windows signs in to your account by itself at start-up.\n\n" +
                "Switch that off, so Windows asks for your password again? " +
                "Yes opens Microsoft's Autologon: press Disable there.",
                "Bridge Desktop", question) != 6 /*IDYES*/)
            {
                Bridge.Kit.Storage.Log.Info("uninstall: automatic sign-in stays on");
                return;
            }
            // Blocks until Open completes, then logs the state it reports afterwards together with
            // any error.
            var after = Autologon.Open().GetAwaiter().GetResult();
            Bridge.Kit.Storage.Log.Info("uninstall: automatic sign-in is " + (after.On ? "still on" : "off")
                + (after.Error is not null ? " (" + after.Error + ")" : ""));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only the listed exception types are logged here; anything else reaches the caller.
            Bridge.Kit.Storage.Log.Error("uninstall: automatic sign-in", e);
        }
    }

    static void PutDnsBack()
    {
        if (!SecureDns.Recorded) return;   // the DNS was theirs to begin with
        // Relaunches this same executable, elevated, with a switch that turns encrypted DNS off.
        Elevated(Environment.ProcessPath!, "--secure-dns off", "DNS put back", "encrypted DNS stays on");
    }

    static void RemoveHelper()
    {
        // Only checks that the service key exists; the using closes it straight away.
        using (var service = Registry.LocalMachine.OpenSubKey(HelperService))
            if (service is null) return;   // no helper service set up

        // Installed under Program Files, otherwise in helper\ beside the app.
        var installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                     "Bridge", "Helper", "Bridge.Helper.exe");
        // The Program Files copy wins when both exist.
        var exe = File.Exists(installed) ? installed
                : Path.Combine(AppContext.BaseDirectory, "helper", "Bridge.Helper.exe");
        if (!File.Exists(exe))
        {
            Bridge.Kit.Storage.Log.Warn("uninstall: the helper service is set up but its program is missing");
            return;
        }
        Elevated(exe, "--remove", "helper removed", "the helper service stays");
    }

    static void Elevated(string exe, string args, string done, string declined)
    {
        try
        {
            // The runas verb asks for administrator rights through the shell, which is why
            // UseShellExecute is on.
            using var p = Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            })!;
            // Waits at most two minutes; if the process is still running, the log says so instead
            // of reading ExitCode, which throws before exit.
            p.WaitForExit(120_000);
            Bridge.Kit.Storage.Log.Info($"uninstall: {done} ({(p.HasExited ? p.ExitCode.ToString() : "still running")})");
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
        {
            // Error 1223 is logged as a declined prompt, using the caller's text for what stays in
            // place.
            Bridge.Kit.Storage.Log.Warn("uninstall: the administrator prompt was declined; " + declined);
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Other launch failures are logged with the arguments, which tell the DNS and helper
            // calls apart.
            Bridge.Kit.Storage.Log.Error("uninstall: " + args, e);
        }
    }
}
