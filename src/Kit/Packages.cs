using System.Text.Json;
using System.Text.Json.Nodes;
using Bridge.Kit.Ipc;

namespace Bridge.Kit.Packages;

/// <summary>A package's own folder and its settings.json.</summary>
public sealed class PackageStore
{
    public string Folder { get; }

    string File => Path.Combine(Folder, "settings.json");

    PackageStore(string folder) => Folder = folder;

    public static PackageStore For(string id) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bridge", id));

    /// <summary>Null when the file or the name is missing, so a fresh install reads as defaults.</summary>
    public JsonElement? Setting(string name)
    {
        if (!System.IO.File.Exists(File)) return null;
        using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(File));
        return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(name, out var v)
            ? v.Clone() : null;
    }

    public void Save(string name, object? value)
    {
        var all = System.IO.File.Exists(File) ? JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? [] : [];
        all[name] = JsonSerializer.SerializeToNode(value, Rpc.Json);
        Directory.CreateDirectory(Folder);
        System.IO.File.WriteAllText(File, all.ToJsonString(Rpc.Json));
    }
}

public sealed class Manifest
{
    public string? Exe { get; set; }
}

/// <summary>An installed package: its folder and what its manifest says.</summary>
public sealed class Package
{
    public required string Folder { get; init; }
    public required Manifest Manifest { get; init; }

    /// <summary>Its manifest was read and the program it names is there.</summary>
    public bool Usable => Manifest.Exe is { } exe && System.IO.File.Exists(Path.Combine(Folder, exe));
}

public static class PackageList
{
    /// <summary>Null when the package isn't installed or its manifest can't be read.</summary>
    public static Package? Find(string id)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bridge", "packages", id);
        try
        {
            var manifest = JsonSerializer.Deserialize<Manifest>(
                File.ReadAllText(Path.Combine(folder, "manifest.json")), Rpc.Json);
            return manifest is null ? null : new Package { Folder = folder, Manifest = manifest };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
