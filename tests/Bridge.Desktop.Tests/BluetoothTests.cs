/*
 * Tests the bluetooth.get and bluetooth.set requests against the world's devices: connecting and
 * disconnecting by address, errors for an unknown device or a missing id, power, the order of the
 * merged list and each device's kind. The first test turns power back on at its end, so the other
 * tests still see every device.
 */
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class BluetoothTests
{
    static async Task<JsonElement[]> Devices() => (await Wire.Ask("bluetooth.get")).GetProperty("devices").EnumerateArray().ToArray();

    /// <summary>
    /// Gives null when the answer's ok is true, else its error text, so each check is a single
    /// Assert.
    /// </summary>
    static async Task<string?> Set(object request) =>
        (await Wire.Ask("bluetooth.set", request)) is var r && !r.GetProperty("ok").GetBoolean() ? r.GetProperty("error").GetString() : null;

    [Fact]
    public async Task ConnectDisconnectAddAndPower()
    {
        // Devices are addressed by their twelve hex digits with no separators; this one is the JBL
        // Flip 5.
        Assert.Null(await Set(new { action = "connect", id = "0C1539A81122" }));
        Assert.True((await Devices()).Single(d => d.GetProperty("name").GetString() == "JBL Flip 5").GetProperty("connected").GetBoolean());
        Assert.Null(await Set(new { action = "disconnect", id = "0C1539A81122" }));
        Assert.False((await Devices()).Single(d => d.GetProperty("name").GetString() == "JBL Flip 5").GetProperty("connected").GetBoolean());
        Assert.Equal("Couldn't connect the device. Make sure it's on and nearby, then try again.", await Set(new { action = "connect", id = "FFFFFFFFFFFF" }));
        // A connect with no id is refused as an unknown action, not as a failed connection.
        Assert.Equal("Unknown Bluetooth action", await Set(new { action = "connect" }));
        Assert.Null(await Set(new { action = "add" }));

        Assert.Null(await Set(new { action = "power", on = false }));
        // With the radio off, no device is listed at all.
        Assert.Empty(await Devices());
        // Power goes back on so the other tests find the devices.
        Assert.Null(await Set(new { action = "power", on = true }));
    }

    [Fact]
    public async Task ClassicAndLeMergedConnectedFirstThenByName()
    {
        var devices = (await Devices()).Select(d => (d.GetProperty("name").GetString(), d.GetProperty("connected").GetBoolean(), d.GetProperty("canConnect").GetBoolean()));
        // Connected devices come first, each group sorted by name; Pixel Buds Pro and Galaxy Watch
        // report canConnect false.
        Assert.Equal([("Pixel Buds Pro", true, false), ("Sony WH-1000XM4", true, true), ("Galaxy Watch", false, false),
                      ("JBL Flip 5", false, true), ("MX Keys", false, true), ("Xbox Wireless Controller", false, true)], devices);
    }

    [Fact]
    public async Task KindsFromTheClassOfDeviceThenTheName()
    {
        var kinds = (await Devices()).ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("kind").GetString());
        Assert.Equal(["headset", "headset", "other", "speaker", "keyboard", "controller"],
            new[] { "Pixel Buds Pro", "Sony WH-1000XM4", "Galaxy Watch", "JBL Flip 5", "MX Keys", "Xbox Wireless Controller" }.Select(n => kinds[n]));
    }
}
