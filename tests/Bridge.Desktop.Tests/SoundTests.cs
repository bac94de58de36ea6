/*
 * Tests sound.get and sound.set: the output device, the listed apps with this process among them,
 * master and per-app volume and mute, and the errors for a missing app or missing parameters. The
 * second test sets Audio.Hidden to this process's tree and resets it in finally, as Audio.Hidden
 * is shared with every later request.
 */
using System.Diagnostics;
using System.Text.Json;
using Bridge.Kit.Services;

namespace Bridge.Desktop.Tests;

public class SoundTests
{
    /// <summary>
    /// Picks one app from sound.get by its process id.
    /// </summary>
    static async Task<JsonElement> App(int pid) =>
        (await Wire.Ask("sound.get")).GetProperty("apps").EnumerateArray().Single(a => a.GetProperty("pid").GetInt32() == pid);

    [Fact]
    public async Task DeviceAppsAndTheirVolumes()
    {
        var sound = await Wire.Ask("sound.get");
        Assert.Equal("Speakers (Realtek High Definition Audio)", sound.GetProperty("device").GetString());
        // Process 0 is never listed.
        Assert.DoesNotContain(sound.GetProperty("apps").EnumerateArray(), a => a.GetProperty("pid").GetInt32() == 0);
        var me = await App(Environment.ProcessId);
        Assert.Equal(Process.GetCurrentProcess().ProcessName, me.GetProperty("name").GetString());
        // The test's own process is listed under its process name, with an icon as a PNG data URL.
        Assert.StartsWith("data:image/png;base64,", me.GetProperty("icon").GetString());

        // Without a pid, the volume and mute apply to the device as a whole.
        await Wire.Ask("sound.set", new { volume = 0.3, muted = true });
        sound = await Wire.Ask("sound.get");
        Assert.Equal((0.3, true), (sound.GetProperty("volume").GetDouble(), sound.GetProperty("muted").GetBoolean()));
        await Wire.Ask("sound.set", new { pid = 1, volume = 0.25 });
        // With a pid, the volume applies to that app alone.
        Assert.Equal(0.25, (await App(1)).GetProperty("volume").GetDouble());

        // For a pid that isn't listed, the whole answer is the error string.
        Assert.Equal("That app isn't playing sound any more.", (await Wire.Ask("sound.set", new { pid = 999999, muted = true })).GetString());
        Assert.Equal("That couldn't be read. Try again.", (await Wire.Ask("sound.set")).GetString());
    }

    [Fact]
    public async Task TheBridgesProcessTreeIsHidden()
    {
        using var child = Process.Start("sleep", "30");
        try
        {
            // Audio.Tree includes a child process started by this one.
            Assert.Contains((uint)child.Id, Audio.Tree((uint)Environment.ProcessId));
            Audio.Hidden = () => Audio.Tree((uint)Environment.ProcessId);
            var pids = (await Wire.Ask("sound.get")).GetProperty("apps").EnumerateArray().Select(a => a.GetProperty("pid").GetInt32());
            // With this process's tree hidden, only pid 1 is left in the list.
            Assert.Equal([1], pids);
        }
        finally
        {
            // Puts back an empty hidden set so later tests list every app.
            Audio.Hidden = () => new HashSet<uint>();
            child.Kill();
        }
    }
}
