/*
 * Drives the program's system.get, system.about and system.info requests through Wire.Ask and
 * checks the answers against files under the BRIDGE_WORLD folder. Two tests rewrite one of those
 * files and put it back in a finally block, so later tests still see the original contents. This
 * works only because the tests run one at a time, as the assembly attribute in Wire.cs requires.
 */
using System.Reflection;
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class SystemTests
{
    /// <summary>
    /// Each file in this folder holds one registry value of that key; Windows10ByItsBuild edits
    /// CurrentBuildNumber here.
    /// </summary>
    static readonly string Windows = Path.Combine(Environment.GetEnvironmentVariable("BRIDGE_WORLD")!,
        "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "Windows NT", "CurrentVersion");

    [Fact]
    public async Task OverviewGauges()
    {
        // This first answer is thrown away, and only the second call's values are checked.
        await Wire.Ask("system.get");
        var state = await Wire.Ask("system.get");
        Assert.InRange(state.GetProperty("cpu").GetDouble(), 0, 1);
        Assert.Equal("Ryzen 9 5900XT", state.GetProperty("cpuName").GetString());
        // Used memory must be strictly between zero and the total, and the pattern binds used only
        // when it is positive.
        Assert.True(state.GetProperty("memUsed").GetUInt64() is > 0 and var used && used < state.GetProperty("memTotal").GetUInt64());
        // The disk total is compared with what DriveInfo reports for C:\ on the machine running
        // the tests, not with a world file.
        Assert.Equal(new DriveInfo(@"C:\").TotalSize, state.GetProperty("diskTotal").GetInt64());
        Assert.All(new[] { "gpuName", "gpu", "gpuTemp" }, n => Assert.Equal(JsonValueKind.Null, state.GetProperty(n).ValueKind));
        Assert.True((await Wire.Ask("system.about")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task AboutThisComputer()
    {
        await Wire.Ask("system.info");
        var info = await Wire.Ask("system.info");
        Assert.Equal("Windows 11 Pro 23H2 (build 22631.4602)", info.GetProperty("windows").GetString());
        Assert.Equal("AMD Ryzen 9 5900XT 16-Core Processor", info.GetProperty("processor").GetString());
        Assert.Equal("Display 1 · 2560 × 1440 · main", info.GetProperty("displays")[0].GetString());
        Assert.Equal("Not installed", info.GetProperty("helper").GetString());
        Assert.True(info.GetProperty("ramGb").GetDouble() > 0 && info.GetProperty("memoryMb").GetDouble() > 0);
        Assert.Empty(info.GetProperty("graphics").EnumerateArray());
    }

    [Fact]
    public async Task Windows10ByItsBuild()
    {
        // Only the build number changes, yet the name turns into Windows 10, so the product name
        // follows the build. The finally block restores 22631, which AboutThisComputer expects.
        File.WriteAllText(Path.Combine(Windows, "CurrentBuildNumber"), "19045");
        try { Assert.StartsWith("Windows 10 Pro 23H2 (build 19045.", (await Wire.Ask("system.info")).GetProperty("windows").GetString()); }
        finally { File.WriteAllText(Path.Combine(Windows, "CurrentBuildNumber"), "22631"); }
    }

    [Fact]
    public void TheCpuNameIsTidied()
    {
        var file = Path.Combine(Environment.GetEnvironmentVariable("BRIDGE_WORLD")!, "registry", "HKEY_LOCAL_MACHINE",
            "HARDWARE", "DESCRIPTION", "System", "CentralProcessor", "0", "ProcessorNameString");
        var was = File.ReadAllText(file);
        File.WriteAllText(file, "Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz");
        // CpuName is private and static, so it is found by reflection and invoked with no instance
        // and no arguments. The expected text shows the vendor, (R), (TM), CPU and clock parts
        // removed.
        try { Assert.Equal("Core i7-9700K", typeof(SystemStats).GetMethod("CpuName", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)); }
        finally { File.WriteAllText(file, was); }
    }
}
