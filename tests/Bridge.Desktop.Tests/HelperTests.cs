/*
 * Tests the parts that lean on an outside program or on the registry, kept as folders and files
 * under the world's registry folder: the helper service and its temperature, automatic sign-in and
 * the Autologon tool, and the uninstall step that undoes settings. The helper test registers the
 * service, starts the helper and waits for its pipe, then kills it and checks how a silent helper
 * is reported; the finally blocks restore the service key, PATH, stderr and the secureDns setting
 * for other tests.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class HelperTests
{
    /// <summary>
    /// The world keeps the registry as folders under registry, and each value as a file holding its
    /// data.
    /// </summary>
    static readonly string Machine = Path.Combine(Environment.GetEnvironmentVariable("BRIDGE_WORLD")!, "registry", "HKEY_LOCAL_MACHINE");
    static readonly string Service = Path.Combine(Machine, "SYSTEM", "CurrentControlSet", "Services", "Bridge.Helper");
    static readonly string SignIn = Path.Combine(Machine, "SOFTWARE", "Microsoft", "Windows NT", "CurrentVersion", "Winlogon", "AutoAdminLogon");

    static (bool Ready, bool Helper) Status(JsonElement s) => (s.GetProperty("ready").GetBoolean(), s.GetProperty("helper").GetBoolean());

    [Fact]
    public async Task TheHelpersTemperatureWhenItIsThereAndAnswers()
    {
        // With no service key, the helper reads as neither installed nor ready.
        Assert.Equal((false, false), Status(await Wire.Ask("sensors.status")));
        Directory.CreateDirectory(Service);
        // A service key with an ImagePath value is what makes the helper count as installed.
        File.WriteAllText(Path.Combine(Service, "ImagePath"), "Bridge.Helper.exe");
        using var helper = Process.Start(Path.Combine(AppContext.BaseDirectory, "helper", "Bridge.Helper.exe"));
        try
        {
            // On Unix, .NET names a pipe's socket file with the CoreFxPipe_ prefix in the temp
            // folder, so its appearance means the helper is listening; the wait runs up to 5
            // seconds.
            var pipe = Path.Combine(Path.GetTempPath(), "CoreFxPipe_bridge-helper");
            for (int i = 0; i < 50 && !File.Exists(pipe); i++) await Task.Delay(100);
            Assert.Equal((true, true), Status(await Wire.Ask("sensors.status")));
            // The reading comes from the helper, through system.get's cpuTemp.
            Assert.Equal(47.5, (await Wire.Ask("system.get")).GetProperty("cpuTemp").GetDouble());
            Assert.Equal("Running", (await Wire.Ask("system.info")).GetProperty("helper").GetString());
            helper.Kill();
            helper.WaitForExit();
            // A helper that stopped answering is asked again only after a pause, not on every call.
            var clock = Stopwatch.StartNew();
            // Once killed, the helper still reads as installed but no longer ready.
            Assert.Equal((false, true), Status(await Wire.Ask("sensors.status")));
            Assert.Equal((false, true), Status(await Wire.Ask("sensors.status")));
            // Both calls end within 3 seconds, so the second one did not stall trying the dead
            // helper again.
            Assert.InRange(clock.ElapsedMilliseconds, 0, 3000);
            // Linux refuses the administrator prompt, as a user declining it would.
            Assert.Equal("Windows' prompt was declined, so nothing changed.", (await Wire.Ask("sensors.setup")).GetProperty("error").GetString());
        }
        finally
        {
            if (!helper.HasExited) helper.Kill();
            // Removes the service key so other tests see no helper.
            Directory.Delete(Service, true);
        }
    }

    [Fact]
    public async Task AutomaticSignInOpenedAndTurnedOff()
    {
        // AutoAdminLogon set to "1" is what autologon.status reports as on.
        File.WriteAllText(SignIn, "1");
        var status = await Wire.Ask("autologon.status");
        Assert.True(status.GetProperty("on").GetBoolean() && status.GetProperty("found").GetBoolean());
        // After autologon.open, the answer reports sign-in as off.
        Assert.False((await Wire.Ask("autologon.open")).GetProperty("on").GetBoolean());

        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/usr/bin:/bin");
        try
        {
            var missing = await Wire.Ask("autologon.open");
            Assert.False(missing.GetProperty("found").GetBoolean());
            Assert.Equal("Autologon isn't on this PC. Get it from Microsoft's Sysinternals, then try again.", missing.GetProperty("error").GetString());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void UninstallUndoesOnlyWhatIsThere()
    {
        var log = new StringWriter();
        var error = Console.Error;
        // Uninstall's messages go to stderr, so it is captured here to see which steps ran.
        Console.SetError(log);
        try
        {
            // With sign-in off and secureDns unset, uninstall names neither.
            File.WriteAllText(SignIn, "0");
            Uninstall.PutWindowsBack();
            Assert.DoesNotContain("--secure-dns", log.ToString());
            Assert.DoesNotContain("sign-in", log.ToString());

            File.WriteAllText(SignIn, "1");
            Bridge.Kit.Packages.PackageStore.For("bridge-desktop").Save("secureDns", true);
            Uninstall.PutWindowsBack();
            Assert.Contains("uninstall: --secure-dns off", log.ToString());
            Assert.Contains("uninstall: automatic sign-in is off", log.ToString());
            // Uninstall turns sign-in off by writing "0" to the value.
            Assert.Equal("0", File.ReadAllText(SignIn).Trim());
        }
        finally
        {
            Console.SetError(error);
            // The setting is reset so other tests start with encrypted DNS off.
            Bridge.Kit.Packages.PackageStore.For("bridge-desktop").Save("secureDns", false);
        }
    }
}
