using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Bridge.Desktop;
using Bridge.Kit.Ipc;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Bridge.Desktop.Tests;

/// The tests' machine: a copy of the stand-in's world, and folders of their own for the user's
/// files, settings and temporary files, set before the program's code first runs (so this class
/// names none of the program's types).
static class Machine
{
    public static readonly string Home = Directory.CreateTempSubdirectory("desk-tests-").FullName;

    [ModuleInitializer]
    internal static void Start()
    {
        var world = Path.Combine(Home, "world");
        foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "world"), "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(world, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "world"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // The test host plays sound too, so that a session's program, name and icon can be read.
        var windows = Path.Combine(world, "windows.json");
        File.WriteAllText(windows, File.ReadAllText(windows).Replace("\"sessions\": [",
            $"\"sessions\": [ {{ \"pid\": {Environment.ProcessId}, \"name\": \"\", \"volume\": 0.5, \"muted\": false }},"));
        Environment.SetEnvironmentVariable("BRIDGE_WORLD", world);
        foreach (var (name, folder) in new[] { ("TMPDIR", "temp"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(Home, folder)).FullName);
    }

}

static class Wire
{
    static readonly Lazy<BackEnd> Back = new(() => new BackEnd());

    /// <summary>One request line through the wire, as the program serves it: its result, or its error text.</summary>
    public static async Task<JsonElement> Ask(string method, object? param = null)
    {
        var output = new StringWriter();
        await Rpc.Serve(Back.Value, new StringReader(JsonSerializer.Serialize(new { id = 7, method, @params = param })), output);
        var answer = JsonDocument.Parse(output.ToString()).RootElement;
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        return answer.TryGetProperty("result", out var result) ? result : answer.GetProperty("error");
    }

    /// <summary>A copy of a long-running Linux program under a Windows program's name.</summary>
    public static Process Idle(string exe)
    {
        File.Copy("/usr/bin/sleep", exe, true);
        return Process.Start(exe, "60");
    }
}
