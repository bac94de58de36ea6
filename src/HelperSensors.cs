using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Microsoft.Win32;

namespace Bridge.Desktop;

/// Temperatures for the dashboard card. Status asks what's there; Setup installs the helper.
internal static class HelperSensors
{
    /// <summary>
    /// While UtcNow is before this, CpuTemp returns null without touching the pipe; default means
    /// ask now.
    /// </summary>
    static DateTime _retry;

    /// The helper is a Windows service; this is whether it's been set up, not whether it's running.
    public static bool Installed { get { using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Bridge.Helper"); return key is not null; } }

    /// CPU temperature from the helper, or null when it has none or can't be reached.
    public static double? CpuTemp()
    {
        // The service key is checked first so a computer without the helper never waits on the 250
        // ms connect.
        if (DateTime.UtcNow < _retry || !Installed) return null;
        try
        {
            using var pipe = new NamedPipeClientStream(".", "bridge-helper", PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(250);
            // One JSON request per connection, ended by a newline because the reply is read back
            // as a single line.
            pipe.Write(Encoding.UTF8.GetBytes("{\"id\":1,\"method\":\"sensors.read\"}\n"));
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            // The read is capped at two seconds; a timeout throws, so it lands in the catch and
            // starts the 30 second pause.
            var line = reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult()
                       ?? throw new IOException("no answer");
            using var doc = JsonDocument.Parse(line);
            // A reply without a numeric result.cpuTemp gives null but doesn't start the pause, so
            // the next call asks again.
            return doc.RootElement.TryGetProperty("result", out var result) &&
                   result.TryGetProperty("cpuTemp", out var t) && t.ValueKind == JsonValueKind.Number
                ? t.GetDouble()
                : null;
        }
        catch
        {
            _retry = DateTime.UtcNow.AddSeconds(30); // a missing or busy helper isn't worth asking every two seconds
            return null;
        }
    }

    /// <summary>
    /// Ready reflects an actual reading, so an installed helper that gives no temperature still
    /// reports not ready.
    /// </summary>
    public static SensorsStatus Status() => new() { Ready = Sensors.CpuTemp() is not null, Helper = Installed };

    /// Everything allowed to use the helper: this host and the apps this host starts for itself.
    internal static List<string> Callers()
    {
        var callers = new List<string>();
        // ProcessPath can be null, in which case this host is left off the list.
        if (Environment.ProcessPath is { } self) callers.Add(self);
        foreach (var id in new[] { "bridge-games", "bridge-activity" })
        {
            var pkg = PackageList.Find(id);
            // Only packages that are found, usable and name an exe are added, so the list may hold
            // just this host or be empty.
            if (pkg is not null && pkg.Usable && pkg.Manifest.Exe is { } exe)
                callers.Add(Path.Combine(pkg.Folder, exe));
        }
        return callers;
    }

    /// Puts the helper on the computer and locks it to the apps that use it.
    public static async Task<SensorsStatus> Setup()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "helper", "Bridge.Helper.exe");
        if (!File.Exists(exe))
            return new() { Ready = false, Helper = Installed, Error =
                "The helper isn't in Bridge Desktop's folder. Install Bridge Desktop again, then try again." };
        try
        {
            // The current user's SID is passed on because the elevated setup may run as a
            // different account.
            var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
            // runas needs UseShellExecute; that also means no output can be captured, so the exit
            // code is the only result.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            psi.ArgumentList.Add("--setup");
            psi.ArgumentList.Add(sid);
            foreach (var path in Callers())
            {
                psi.ArgumentList.Add("--caller");
                psi.ArgumentList.Add(path);
            }
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("didn't start");
            await p.WaitForExitAsync();
            // 3010 is the conventional "succeeded, restart required" code from Windows installers.
            if (p.ExitCode == 3010)
                return new() { Ready = false, Helper = Installed, Restart = true };
            if (p.ExitCode != 0)
                return new() { Ready = false, Helper = Installed, Error =
                    "Setup didn't finish. The reason is in C:\\ProgramData\\Bridge\\helper-setup.log." };
            // Clears any pause left by an earlier failure so the first check below really asks the
            // helper.
            _retry = default;
            for (int i = 0; i < 16; i++) // readings may come up a beat behind the service
            {
                if (CpuTemp() is not null) return Status();
                // A failed read sets the 30 second pause; clearing it lets each try reach the
                // helper. 16 tries at 500 ms give about 8 seconds.
                _retry = default;
                await Task.Delay(500);
            }
            return new() { Ready = false, Helper = Installed, Error =
                "The helper is set up but no temperature came back yet. Restarting the PC usually finishes it." };
        }
        catch (System.ComponentModel.Win32Exception) // the prompt was declined
        {
            return new() { Ready = false, Helper = Installed, Error = "Windows' prompt was declined, so nothing changed." };
        }
        catch (Exception e)
        {
            Log.Error("sensors: setting up the helper", e);
            return new() { Ready = false, Helper = Installed, Error = "Couldn't set it up. Try again." };
        }
    }
}
