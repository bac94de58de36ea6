// Stand-in for Windows on Linux: the PC's radios (Wi-Fi, Bluetooth), from world/windows.json's "radios".
using System.Text.Json.Nodes;
using Bridge.Stubs;

namespace Windows.Devices.Radios;

public enum RadioKind { Other, WiFi, MobileBroadband, Bluetooth, FM }

public enum RadioState { Unknown, On, Off, Disabled }

public enum RadioAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

public sealed class Radio
{
    readonly JsonObject _world;

    Radio(JsonObject world) => _world = world;

    public RadioKind Kind => World.Enum<RadioKind>(_world["kind"]);

    public RadioState State { get { lock (World.Gate) return World.Enum<RadioState>(_world["state"]); } }

    static RadioAccessStatus Access => World.Enum<RadioAccessStatus>(World.Part("radios")["access"]);

    public static Task<RadioAccessStatus> RequestAccessAsync() => Task.FromResult(Access);

    public static Task<IReadOnlyList<Radio>> GetRadiosAsync() => Task.FromResult<IReadOnlyList<Radio>>(
        World.Part("radios")["list"]!.AsArray().Select(r => new Radio(r!.AsObject())).ToList());

    /// <summary>Only an app that was allowed switches a radio.</summary>
    public Task<RadioAccessStatus> SetStateAsync(RadioState state)
    {
        if (Access == RadioAccessStatus.Allowed)
            lock (World.Gate) _world["state"] = state.ToString();
        return Task.FromResult(Access);
    }

    /// <summary>Whether the world's radio of that kind is on, for the devices behind it.</summary>
    internal static bool IsOn(RadioKind kind) =>
        GetRadiosAsync().Result.FirstOrDefault(r => r.Kind == kind)?.State == RadioState.On;
}
