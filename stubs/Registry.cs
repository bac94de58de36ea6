// Stand-in for Windows on Linux: the registry, as folders (keys) and files (values) under world/registry/.
using Bridge.Stubs;

namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new(Path.Combine("registry", "HKEY_LOCAL_MACHINE"));

    /// <summary>Null when the key is missing, the default when only the value is.</summary>
    public static object? GetValue(string keyName, string? valueName, object? defaultValue)
    {
        var key = new RegistryKey(Path.Combine(["registry", .. keyName.Split('\\')]));
        return Directory.Exists(key.Folder) ? key.GetValue(valueName) ?? defaultValue : null;
    }
}

public sealed class RegistryKey : IDisposable
{
    internal string Folder { get; }

    internal RegistryKey(string part) => Folder = Path.Combine(World.Folder, part);

    public RegistryKey? OpenSubKey(string name)
    {
        var key = new RegistryKey(Path.Combine([Folder, .. name.Split('\\')]));
        return Directory.Exists(key.Folder) ? key : null;
    }

    public object? GetValue(string? name) =>
        File.Exists(Path.Combine(Folder, name ?? "(Default)")) ? File.ReadAllText(Path.Combine(Folder, name ?? "(Default)")).TrimEnd('\n') : null;

    public void Dispose()
    {
    }
}
