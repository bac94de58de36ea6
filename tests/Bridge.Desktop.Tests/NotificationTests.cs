/*
 * Tests notifications.get and notifications.set against the world's toasts: access, order, title,
 * body and icon, then dismiss, show, an unknown action, clear, and an allow request that the world
 * answers with a refusal. The steps share the world's toasts, which stay changed for the process,
 * so the order here matters: clear empties the list and allow leaves access denied.
 */
using System.Text.Json;

namespace Bridge.Desktop.Tests;

public class NotificationTests
{
    /// <summary>
    /// Returns the whole answer, as some checks read ok and others error.
    /// </summary>
    static async Task<JsonElement> Set(object request) => await Wire.Ask("notifications.set", request);

    [Fact]
    public async Task ReadDismissShowClearAndAllow()
    {
        var state = await Wire.Ask("notifications.get");
        Assert.Equal("allowed", state.GetProperty("access").GetString());
        // Newest first; the toast with no text is left out.
        var items = state.GetProperty("items").EnumerateArray().ToArray();
        Assert.Equal([102, 101, 104], items.Select(i => i.GetProperty("id").GetInt32()));
        Assert.Equal(("Ana Silva", "Lunch at noon?"), (items[1].GetProperty("title").GetString(), items[1].GetProperty("body").GetString()));
        // A 256-pixel logo arrives scaled down to 64.
        var png = Convert.FromBase64String(items[1].GetProperty("icon").GetString()!["data:image/png;base64,".Length..]);
        // A PNG has an 8-byte signature, then the IHDR length and type, so its width is the
        // big-endian integer at byte 16.
        Assert.Equal(64, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));

        Assert.True((await Set(new { action = "dismiss", id = 104 })).GetProperty("ok").GetBoolean());
        Assert.DoesNotContain((await Wire.Ask("notifications.get")).GetProperty("items").EnumerateArray(), i => i.GetProperty("id").GetInt32() == 104);
        Assert.True((await Set(new { action = "show", id = 101 })).GetProperty("ok").GetBoolean());
        // An unknown action is still answered ok.
        Assert.True((await Set(new { action = "wave" })).GetProperty("ok").GetBoolean());
        Assert.True((await Set(new { action = "clear" })).GetProperty("ok").GetBoolean());
        Assert.Empty((await Wire.Ask("notifications.get")).GetProperty("items").EnumerateArray());

        // The world's answer to an access request is a refusal, and it stays, so access reads
        // denied afterwards.
        Assert.Equal("Windows didn't allow Bridge Desktop to read notifications", (await Set(new { action = "allow" })).GetProperty("error").GetString());
        Assert.Equal("denied", (await Wire.Ask("notifications.get")).GetProperty("access").GetString());
    }
}
