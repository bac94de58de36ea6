using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Bridge.Desktop;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Services;

/// The computer's applications as the Start menu lists them, and the programs running without a window.
internal sealed class Apps
{
    static IEnumerable<string> StartMenus() =>
        from root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData }
        select Path.Combine(Environment.GetFolderPath(root), "Microsoft", "Windows", "Start Menu", "Programs");

    /// <summary>Each shortcut once by its name (the user's own first), sorted; its id is its path.</summary>
    public Task<AppList> List() => Task.Run(() => new AppList
    {
        Apps = StartMenus().Where(Directory.Exists)
            .SelectMany(d => Directory.EnumerateFiles(d, "*.lnk", SearchOption.AllDirectories))
            .Select(f => new AppItem { Id = f, Name = Path.GetFileNameWithoutExtension(f) })
            .DistinctBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList(),
    });

    /// <summary>Each id's icon; null while it is still being read, so the interface asks again.</summary>
    public Task<Dictionary<string, string?>> Icons(AppsIconsAsk ask) => Task.Run(() =>
        ask.Ids.Distinct().ToDictionary(id => id, id => Exe(id) is { } exe ? IconCache.ForFile(exe) : null));

    public Task<AppExe> Target(string id) => Task.Run(() => new AppExe { Exe = Exe(id) ?? "" });

    /// <summary>
    /// The program a shortcut points at, read from the .lnk file itself: the LinkInfo's local base
    /// path and its common suffix. Null when the file isn't a shortcut to a local file.
    /// </summary>
    internal static string? Exe(string lnk)
    {
        try
        {
            var b = File.ReadAllBytes(lnk);
            if (b.Length < 0x4C || BitConverter.ToUInt32(b, 0) != 0x4C) return null;
            var flags = BitConverter.ToUInt32(b, 0x14);
            var at = 0x4C;
            if ((flags & 1) != 0) at += 2 + BitConverter.ToUInt16(b, at);   // HasLinkTargetIDList
            if ((flags & 2) == 0) return null;                               // HasLinkInfo
            var infoFlags = BitConverter.ToUInt32(b, at + 8);
            if ((infoFlags & 1) == 0) return null;                           // VolumeIDAndLocalBasePath
            return Text(b, at + BitConverter.ToInt32(b, at + 16)) + Text(b, at + BitConverter.ToInt32(b, at + 24));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A NUL-ended string in the system's ANSI code page; Latin-1 covers the paths it holds here.</summary>
    static string Text(byte[] b, int at) => Encoding.Latin1.GetString(b, at, Array.IndexOf(b, (byte)0, at) - at);

    /// <summary>Opens a listed shortcut as Explorer would, so its arguments and folder apply.</summary>
    public AppsResult Launch(AppsLaunch ask)
    {
        if (ask.Id == "" || !List().Result.Apps.Any(a => a.Id == ask.Id))
            return new AppsResult { Ok = false, Error = "That app wasn't found. It may have been uninstalled." };
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ask.Id) { UseShellExecute = true });
            return new AppsResult { Ok = true };
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Log.Error("apps: opening " + Path.GetFileName(ask.Id), e);
            return new AppsResult { Ok = false, Error = "That app couldn't be opened. Try again." };
        }
    }

    /// <summary>This user's programs without a window, outside Windows' own folder: one row per program.</summary>
    public Task<List<BackgroundApp>> Background(IReadOnlySet<int> windowPids) => Task.Run(() =>
    {
        var session = Process.GetCurrentProcess().SessionId;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return Programs()
            .Where(p => p.Session == session && !windowPids.Contains(p.Pid) &&
                        (windows == "" || !p.Exe.StartsWith(windows, StringComparison.OrdinalIgnoreCase)))
            .Select(p => p.Exe)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(exe => new BackgroundApp { Exe = exe, Name = Name(exe), Icon = IconCache.ForFile(exe) })
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    });

    /// <summary>Ends every process of that program.</summary>
    public AppsResult Quit(string exe)
    {
        var failed = false;
        foreach (var p in Programs().Where(p => string.Equals(p.Exe, exe, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                using var process = Process.GetProcessById(p.Pid);
                process.Kill();
            }
            catch (ArgumentException) { } // it had ended already
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            {
                Log.Error("background: quitting " + Path.GetFileName(exe), e);
                failed = true;
            }
        }
        return failed
            ? new AppsResult { Ok = false, Error = "Windows didn't let that program be closed. Try again." }
            : new AppsResult { Ok = true };
    }

    /// <summary>The running processes whose program file can be read; others' processes can't be, and drop out.</summary>
    internal static List<(int Pid, int Session, string Exe)> Programs()
    {
        var list = new List<(int, int, string)>();
        foreach (var p in Process.GetProcesses())
            using (p)
                try { if (p.MainModule?.FileName is { } exe) list.Add((p.Id, p.SessionId, exe)); }
                catch { } // no access, or it has ended
        return list;
    }

    static string Name(string exe)
    {
        try
        {
            var described = FileVersionInfo.GetVersionInfo(exe).FileDescription;
            if (!string.IsNullOrWhiteSpace(described)) return described;
        }
        catch (FileNotFoundException) { }
        return Path.GetFileNameWithoutExtension(exe);
    }
}
