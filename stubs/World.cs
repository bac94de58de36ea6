// Stand-in for Windows on Linux: the simulated machine that the other stand-ins report, kept in world/.
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Bridge.Stubs;

static class World
{
    /// <summary>world/: windows.json, win32.txt, registry/ and the stand-in system drive C:\.</summary>
    public static string Folder { get; private set; } = "";

    static JsonObject? _windows;

    /// <summary>windows.json, read once; changes made through the stand-ins last for the process.</summary>
    public static JsonObject Windows
    {
        get
        {
            lock (Gate)
                return _windows ??= JsonNode.Parse(File.ReadAllText(Path.Combine(Folder, "windows.json")))!.AsObject();
        }
    }

    /// <summary>Held while a stand-in reads or changes the world, as requests run side by side.</summary>
    public static readonly object Gate = new();

    public static JsonObject Part(string name) => Windows[name]!.AsObject();

    public static T Enum<T>(JsonNode? node) where T : struct, System.Enum => System.Enum.Parse<T>((string)node!);

    /// <summary>
    /// Points the program at the world before any of its code runs: BRIDGE_WORLD when set, else the
    /// copy laid beside it. The world is the working folder, so Linux's DriveInfo measures its C:\
    /// folder as the system drive and the Win32 stand-in finds win32.txt; the stand-in programs come
    /// first on the PATH.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        var given = Environment.GetEnvironmentVariable("BRIDGE_WORLD");
        Folder = Path.GetFullPath(string.IsNullOrEmpty(given) ? Path.Combine(AppContext.BaseDirectory, "world") : given);
        Environment.SetEnvironmentVariable("BRIDGE_WORLD", Folder);
        Environment.SetEnvironmentVariable("PATH",
            Path.Combine(AppContext.BaseDirectory, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Path.Combine(Folder, @"C:\"));
        Directory.SetCurrentDirectory(Folder);
    }
}
