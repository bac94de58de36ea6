/*
 * Tests the apps, search and background-program requests end to end by writing Start Menu
 * shortcuts and programs into the world's folders, then asking the back end over Wire and checking
 * the JSON answers. Shortcut builds each .lnk file byte by byte, so the back end's own shortcut
 * reader is what resolves targets here. Files written under Menu and Programs remain after a test,
 * so later tests see them too.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Bridge.Kit.Services;

namespace Bridge.Desktop.Tests;

public class AppsTests
{
    /// <summary>
    /// The roaming Start Menu Programs folder; shortcuts written here are what apps.list and
    /// search.query return.
    /// </summary>
    static readonly string Menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Windows", "Start Menu", "Programs");
    /// <summary>
    /// CreateDirectory returns the folder, so this both makes Program Files under Machine.Home and
    /// yields its full path.
    /// </summary>
    static readonly string Programs = Directory.CreateDirectory(Path.Combine(Machine.Home, "Program Files")).FullName;

    /// <summary>A shortcut as Windows writes one: header, an item-ID list, then LinkInfo with the local base path.</summary>
    static string Shortcut(string name, string target)
    {
        // Name may hold a subfolder, as in "Accessories/Notepad", so the directory is made from
        // the full path, not from Menu.
        var path = Path.Combine(Menu, name + ".lnk");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The header's first 32-bit field is its own size, 0x4C; the rest is zero apart from the
        // flags at 0x14.
        var header = new byte[0x4C];
        BitConverter.GetBytes(0x4C).CopyTo(header, 0);
        BitConverter.GetBytes(3).CopyTo(header, 0x14);   // HasLinkTargetIDList | HasLinkInfo
        // Each block opens with its own length: the item-ID list's 6 covers what follows it, and
        // volume's 0x11 is its 17 bytes.
        byte[] ids = [6, 0, 4, 0, 0x1F, 0x50, 0, 0], volume = [0x11, 0, 0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0x10, 0, 0, 0, 0];
        // The first null ends the local base path; the second is an empty common path suffix,
        // which the last offset below points at.
        var local = Encoding.Latin1.GetBytes(target + "\0\0");
        var info = new List<byte>();
        // Seven 32-bit fields make a 0x1C-byte LinkInfo header: total size, header size, flag 1,
        // volume offset, local path offset, 0 for no network part, and suffix offset. For
        // "/no/notepad.exe" (15 bytes, so local is 17), the size is 0x1C + 17 + 17 = 62 and the
        // suffix offset is 61, the last null.
        foreach (var n in new[] { 0x1C + volume.Length + local.Length, 0x1C, 1, 0x1C, 0x1C + volume.Length, 0, 0x1C + volume.Length + local.Length - 1 })
            info.AddRange(BitConverter.GetBytes(n));
        File.WriteAllBytes(path, [.. header, .. ids, .. info, .. volume, .. local]);
        return path;
    }

    [Fact]
    public async Task ListIconsTargetLaunchAndSearch()
    {
        var paint = Shortcut("Paint", Path.Combine(Programs, "paint.exe"));
        // The Paint target is made to exist; the Notepad and second Paint targets never do.
        File.WriteAllText(Path.Combine(Programs, "paint.exe"), "MZ");
        Shortcut("Accessories/Notepad", "/no/notepad.exe");
        Shortcut("Accessories/Paint", "/no/other-paint.exe");

        var apps = (await Wire.Ask("apps.list")).GetProperty("apps").EnumerateArray().Select(a => a.GetProperty("name").GetString()).ToList();
        // Two shortcuts named Paint give one row, names come sorted, and Notepad is listed though
        // its target is missing.
        Assert.Equal(["Notepad", "Paint"], apps);
        var id = (await Wire.Ask("apps.list")).GetProperty("apps")[1].GetProperty("id").GetString()!;
        // Of the two Paint shortcuts, the one directly in the menu folder is the one whose target
        // is reported.
        Assert.Equal(Path.Combine(Programs, "paint.exe"), (await Wire.Ask("apps.target", new { id })).GetProperty("exe").GetString());
        // The first icons request answers null, as the icon is made off the request; the loop
        // polls up to 50 times at 100 ms, about 5 seconds.
        Assert.Equal(JsonValueKind.Null, (await Wire.Ask("apps.icons", new { ids = new[] { id } })).GetProperty(id).ValueKind);
        string? icon = null;
        for (int i = 0; i < 50 && icon is null; i++, await Task.Delay(100))
            icon = (await Wire.Ask("apps.icons", new { ids = new[] { id } })).GetProperty(id).GetString();
        Assert.StartsWith("data:image/png;base64,", icon);
        Assert.True((await Wire.Ask("apps.launch", new { id })).GetProperty("ok").GetBoolean());
        // An id that matches no shortcut gives an error field instead of ok.
        Assert.Equal("That app wasn't found. It may have been uninstalled.", (await Wire.Ask("apps.launch", new { id = "nope.lnk" })).GetProperty("error").GetString());

        // The query is trimmed and matched without regard to case, so " PAD " finds only Notepad.
        var found = (await Wire.Ask("search.query", new { query = " PAD " })).GetProperty("results");
        Assert.Equal("Notepad", found.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Empty((await Wire.Ask("search.query", new { query = "" })).GetProperty("results").EnumerateArray());
        // search.open takes the shortcut's full path, as Shortcut returned it, as its id.
        Assert.True((await Wire.Ask("search.open", new { id = paint })).GetProperty("ok").GetBoolean());
        // With no id the whole answer is the error string, not an object holding it.
        Assert.Equal("That app wasn't found. It may have been uninstalled.", (await Wire.Ask("search.open", new { })).GetString());
    }

    [Fact]
    public void NamesThatStartWithTheQueryComeFirst() =>
        Assert.Equal(["Terminal", "Windows Terminal"], AppSearch.Found([("1", "Windows Terminal"), ("2", "Paint"), ("3", "Terminal")], "term").Select(a => a.Name));

    [Fact]
    public async Task BackgroundProgramsListedQuitAndStarted()
    {
        var exe = Path.Combine(Programs, "Idle.exe");
        using var idle = Wire.Idle(exe);
        // The row for the idle program carries its path as exe and its file name without ".exe" as
        // name.
        var row = (await Wire.Ask("background.list")).EnumerateArray().Single(a => a.GetProperty("exe").GetString() == exe);
        Assert.Equal("Idle", row.GetProperty("name").GetString());
        // A tray app that is running already isn't started twice.
        new Bridge.Kit.Win32.OpenWindows(() => 0, () => 1f).StartTrayApps([exe]);
        // One process named Idle.exe after StartTrayApps means the running one was left alone.
        Assert.Single(Process.GetProcessesByName("Idle.exe"));

        // Quitting must end the program within 5 seconds and drop it from background.list before
        // it is started again.
        Assert.True((await Wire.Ask("background.quit", new { exe })).GetProperty("ok").GetBoolean());
        Assert.True(idle.WaitForExit(5000));
        Assert.DoesNotContain((await Wire.Ask("background.list")).EnumerateArray(), a => a.GetProperty("exe").GetString() == exe);
        Assert.True((await Wire.Ask("background.start", new { exe })).GetProperty("ok").GetBoolean());
        Assert.Equal("That app's program wasn't found. It may have been uninstalled.",
            (await Wire.Ask("background.start", new { exe = exe + ".gone" })).GetProperty("error").GetString());
    }

    [Fact]
    public async Task TrayAppsFromTheSettingsStartOnceAfterLaunch()
    {
        // The script appends "started" to a log beside itself each time it runs, so the log's line
        // count is its run count.
        var tray = Path.Combine(Programs, "tray.sh");
        File.WriteAllText(tray, "#!/bin/sh\necho started >> \"$0.log\"\n");
        File.SetUnixFileMode(tray, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var store = Bridge.Kit.Packages.PackageStore.For("bridge-desktop");
        // The entries 3 and "" start nothing, as the log below ends up with a single line.
        store.Save("trayApps", new object[] { tray, 3, "" });
        // The setting is read when BackEnd is made: clearing it on the next line does not stop the
        // start.
        _ = new BackEnd();
        store.Save("trayApps", Array.Empty<string>());
        // Nothing has run yet, so the start comes after a delay, not inside the constructor.
        Assert.False(File.Exists(tray + ".log"));
        await Task.Delay(5000);
        Assert.Equal(["started"], File.ReadAllLines(tray + ".log"));
    }
}
