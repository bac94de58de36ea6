/*
 * Exercises the wifi.set actions and the wifi.get state through Wire.Ask. Connection state lives
 * in one back end shared by all tests, so each test sets up the connection it checks.
 */
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class WifiTests
{
    /// <summary>
    /// Null means success: either the answer is not a JSON object or its ok is true. Otherwise the
    /// text of its error property is returned.
    /// </summary>
    static async Task<string?> Set(object request) =>
        (await Wire.Ask("wifi.set", request)) is { ValueKind: JsonValueKind.Object } r && !r.GetProperty("ok").GetBoolean()
            ? r.GetProperty("error").GetString() : null;

    [Fact]
    public async Task ScanConnectDisconnectAndPower()
    {
        Assert.Null(await Set(new { action = "scan" }));
        Assert.Null(await Set(new { action = "connect", ssid = "Garage", password = "spanner" }));
        Assert.Equal("Garage", (await Wire.Ask("wifi.get")).GetProperty("connected").GetProperty("ssid").GetString());
        Assert.Null(await Set(new { action = "disconnect" }));
        Assert.Equal(JsonValueKind.Null, (await Wire.Ask("wifi.get")).GetProperty("connected").ValueKind);
        Assert.Null(await Set(new { action = "windows" }));
        Assert.Equal("Unknown Wi-Fi action", await Set(new { action = "fly" }));

        // With the radio off, the network list is empty. Power is switched back on at the end so
        // later tests can scan and connect.
        Assert.Null(await Set(new { action = "power", on = false }));
        var off = await Wire.Ask("wifi.get");
        Assert.False(off.GetProperty("on").GetBoolean());
        Assert.Empty(off.GetProperty("networks").EnumerateArray());
        Assert.Null(await Set(new { action = "power", on = true }));
    }

    [Fact]
    public async Task OneRowPerNetworkAtItsStrongestConnectedApart()
    {
        Assert.Null(await Set(new { action = "connect", ssid = "Harbour", password = "seagull42" }));
        var state = await Wire.Ask("wifi.get");
        // Harbour is missing from the rows below, because the connected network is reported apart
        // from the list.
        Assert.Equal(4, state.GetProperty("connected").GetProperty("bars").GetInt32());
        var rows = state.GetProperty("networks").EnumerateArray().Select(n => (n.GetProperty("ssid").GetString(), n.GetProperty("bars").GetInt32(), n.GetProperty("secured").GetBoolean()));
        // There is one row per SSID, carrying that network's strongest bars, and the rows are
        // ordered from strongest to weakest.
        Assert.Equal([("Flat 3B", 4, true), ("Cafe Lumen", 2, false), ("Garage", 1, true)], rows);
    }

    [Fact]
    public async Task ThePasswordDecides()
    {
        Assert.Equal("Wrong password. Check it and try again.", await Set(new { action = "connect", ssid = "Flat 3B", password = "lantern" }));
        Assert.Equal("Nowhere isn't in range any more.", await Set(new { action = "connect", ssid = "Nowhere", password = "x" }));
        // Cafe Lumen is unsecured (secured is false above), so it connects with no password given.
        Assert.Null(await Set(new { action = "connect", ssid = "Cafe Lumen" }));
    }
}
