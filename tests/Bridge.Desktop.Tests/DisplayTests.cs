/*
 * Tests displays.get and displays.change against the world's screens: the main screen's mode and
 * offered modes, a mode change on the second screen as seen by both displays.get and system.info,
 * a turn to portrait, and the errors for a mode the screen lacks and for a screen that isn't
 * there. The second screen is put back to 1920 × 1080 landscape at the end.
 */
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class DisplayTests
{
    const string Second = @"\\.\DISPLAY2";

    /// <summary>
    /// Picks one screen by its device name out of the displays.get array.
    /// </summary>
    static async Task<JsonElement> Screen(string device) =>
        (await Wire.Ask("displays.get")).EnumerateArray().Single(d => d.GetProperty("device").GetString() == device);

    /// <summary>
    /// Width, height, refresh and orientation as one tuple, so a mode is checked with one Assert.
    /// </summary>
    static (int, int, int, int) Mode(JsonElement d) => (d.GetProperty("width").GetInt32(), d.GetProperty("height").GetInt32(),
        d.GetProperty("refresh").GetInt32(), d.GetProperty("orientation").GetInt32());

    [Fact]
    public async Task ScreensTheirModesAndAChange()
    {
        var main = await Screen(@"\\.\DISPLAY1");
        Assert.True(main.GetProperty("main").GetBoolean());
        Assert.Equal((2560, 1440, 144, 0), Mode(main));
        // The main screen offers four modes.
        Assert.Equal(4, main.GetProperty("modes").GetArrayLength());

        Assert.True((await Wire.Ask("displays.change", new { device = Second, width = 1680, height = 1050, refresh = 60 })).GetProperty("ok").GetBoolean());
        Assert.Equal((1680, 1050, 60, 0), Mode(await Screen(Second)));
        // system.info describes the second screen with its new size, as "Display 2 · width ×
        // height".
        Assert.Equal("Display 2 · 1680 × 1050", (await Wire.Ask("system.info")).GetProperty("displays")[1].GetString());

        Assert.True((await Wire.Ask("displays.change", new { device = Second, width = 1920, height = 1080, refresh = 60, orientation = 90 })).GetProperty("ok").GetBoolean());
        // At orientation 90 the answer reports width and height swapped: 1920 × 1080 is read back
        // as 1080 × 1920.
        Assert.Equal((1080, 1920, 60, 90), Mode(await Screen(Second)));
        // Puts the screen back in landscape for later tests; its answer is not checked.
        await Wire.Ask("displays.change", new { device = Second, width = 1920, height = 1080, refresh = 60 });
    }

    [Fact]
    public async Task AModeTheScreenDoesntOfferIsRefused()
    {
        var refused = await Wire.Ask("displays.change", new { device = Second, width = 1234, height = 567, refresh = 60 });
        // The refusal names the size and rate asked for.
        Assert.Equal("That screen can't show 1234 × 567 at 60 Hz. Pick another mode.", refused.GetProperty("error").GetString());
        var missing = await Wire.Ask("displays.change", new { device = @"\\.\DISPLAY9", width = 1920, height = 1080, refresh = 60 });
        Assert.Equal("That screen wasn't found. Check that it's connected, then try again.", missing.GetProperty("error").GetString());
    }
}
