using System.Diagnostics;
using System.Runtime.InteropServices;
using Bridge.Desktop.Contracts;
using NAudio.CoreAudioApi;

namespace Bridge.Kit.Services;

/// The sound card: the default output's volume and each app playing sound, through Core Audio.
internal static class Audio
{
    /// <summary>The pids kept off the list: Bridge's own process tree, set when Bridge passed its pid.</summary>
    public static Func<IReadOnlySet<uint>> Hidden = () => new HashSet<uint>();

    /// <summary>An app's icon from its program's file; set by the back end, which knows how icons are read.</summary>
    public static Func<string, string?> IconFor = _ => null;

    public static Task<SoundState> GetAsync() => Task.Run(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var state = new SoundState
        {
            Device = device.FriendlyName,
            Volume = Math.Round(device.AudioEndpointVolume.MasterVolumeLevelScalar, 2),
            Muted = device.AudioEndpointVolume.Mute,
        };
        var hidden = Hidden();
        var sessions = device.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            var s = sessions[i];
            if (s.IsSystemSoundsSession || hidden.Contains(s.GetProcessID)) continue;
            var (name, exe) = Describe(s.GetProcessID);
            state.Apps.Add(new SoundApp
            {
                Pid = s.GetProcessID,
                Name = string.IsNullOrWhiteSpace(s.DisplayName) || s.DisplayName.StartsWith('@') ? name : s.DisplayName,
                Icon = exe is null ? null : IconFor(exe),
                Volume = Math.Round(s.SimpleAudioVolume.Volume, 2),
                Muted = s.SimpleAudioVolume.Mute,
            });
        }
        return state;
    });

    /// <summary>No pid sets the master; else every session of that app.</summary>
    public static Task SetAsync(SoundSet set) => Task.Run(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        if (set.Pid is null)
        {
            if (set.Volume is { } v) device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)Math.Clamp(v, 0, 1);
            if (set.Muted is { } m) device.AudioEndpointVolume.Mute = m;
            return;
        }
        var sessions = device.AudioSessionManager.Sessions;
        var found = false;
        for (int i = 0; i < sessions.Count; i++)
        {
            var s = sessions[i];
            if (s.GetProcessID != set.Pid) continue;
            found = true;
            if (set.Volume is { } v) s.SimpleAudioVolume.Volume = (float)Math.Clamp(v, 0, 1);
            if (set.Muted is { } m) s.SimpleAudioVolume.Mute = m;
        }
        if (!found) throw new Plain("That app isn't playing sound any more.");
    });

    /// <summary>A readable name (the program's description, else its name) and its file, where they can be read.</summary>
    static (string Name, string? Exe) Describe(uint pid)
    {
        try
        {
            using var p = Process.GetProcessById((int)pid);
            try
            {
                var exe = p.MainModule?.FileName;
                var described = exe is null ? null : FileVersionInfo.GetVersionInfo(exe).FileDescription;
                return (string.IsNullOrWhiteSpace(described) ? p.ProcessName : described, exe);
            }
            catch { return (p.ProcessName, null); } // no access to its file
        }
        catch (ArgumentException) { return ("App", null); } // it has ended
    }

    /// <summary>The pid and all its descendants, from one process snapshot.</summary>
    public static HashSet<uint> Tree(uint pid)
    {
        var children = new Dictionary<uint, List<uint>>();
        var snapshot = CreateToolhelp32Snapshot(2 /*TH32CS_SNAPPROCESS*/, 0);
        if (snapshot == -1) return [pid];
        try
        {
            var entry = new PROCESSENTRY32W { dwSize = Marshal.SizeOf<PROCESSENTRY32W>() };
            for (var more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
            {
                // A pid is its own parent for the idle process; that would loop.
                if (entry.th32ProcessID == entry.th32ParentProcessID) continue;
                if (!children.TryGetValue(entry.th32ParentProcessID, out var list))
                    children[entry.th32ParentProcessID] = list = [];
                list.Add(entry.th32ProcessID);
            }
        }
        finally { CloseHandle(snapshot); }

        var tree = new HashSet<uint> { pid };
        var todo = new Queue<uint>(tree);
        while (todo.TryDequeue(out var p))
            foreach (var c in children.GetValueOrDefault(p) ?? [])
                if (tree.Add(c)) todo.Enqueue(c);
        return tree;
    }

    [DllImport("kernel32.dll")] static extern nint CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PROCESSENTRY32W
    {
        public int dwSize;
        public uint cntUsage, th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
}
