// Stand-in for Windows on Linux: NAudio's Core Audio types, over world/windows.json's "audio": the
// default output device and the apps' sessions (pid 0 is the system-sounds session).
using System.Text.Json.Nodes;
using Bridge.Stubs;

namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

public enum Role { Console, Multimedia, Communications }

public sealed class MMDeviceEnumerator : IDisposable
{
    /// <summary>
    /// Both arguments are ignored and the one device in the world's "audio" is returned, whereas
    /// NAudio asks Windows for the default endpoint of that data flow and role.
    /// </summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new();

    public void Dispose()
    {
    }
}

public sealed class MMDevice : IDisposable
{
    static JsonObject Audio => World.Part("audio");

    public string FriendlyName => (string)Audio["device"]!;
    public AudioEndpointVolume AudioEndpointVolume { get; } = new(Audio);
    public AudioSessionManager AudioSessionManager { get; } = new(Audio);

    public void Dispose()
    {
    }
}

/// <summary>The volume and mute of a device or a session, kept in its world object.</summary>
public class WorldVolume(JsonObject world)
{
    protected float Level
    {
        get { lock (World.Gate) return (float)world["volume"]!; }
        set { lock (World.Gate) world["volume"] = value; }
    }

    public bool Mute
    {
        get { lock (World.Gate) return (bool)world["muted"]!; }
        set { lock (World.Gate) world["muted"] = value; }
    }
}

public sealed class AudioEndpointVolume(JsonObject world) : WorldVolume(world)
{
    /// <summary>
    /// A level outside 0 to 1 is stored as given here, whereas Windows rejects it.
    /// </summary>
    public float MasterVolumeLevelScalar { get => Level; set => Level = value; }
}

public sealed class SimpleAudioVolume(JsonObject world) : WorldVolume(world)
{
    public float Volume { get => Level; set => Level = value; }
}

public sealed class AudioSessionManager(JsonObject audio)
{
    public SessionCollection Sessions
    {
        get { lock (World.Gate) return new(audio["sessions"]!.AsArray().Select(s => new AudioSessionControl(s!.AsObject())).ToList()); }
    }
}

public sealed class SessionCollection(List<AudioSessionControl> sessions)
{
    public int Count => sessions.Count;
    public AudioSessionControl this[int index] => sessions[index];
}

public sealed class AudioSessionControl(JsonObject world)
{
    public uint GetProcessID => (uint)world["pid"]!;
    public bool IsSystemSoundsSession => GetProcessID == 0;
    public string DisplayName => (string?)world["name"] ?? "";
    public SimpleAudioVolume SimpleAudioVolume { get; } = new(world);
}
