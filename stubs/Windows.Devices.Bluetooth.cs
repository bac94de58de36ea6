// Stand-in for Windows on Linux: the paired Bluetooth LE devices, from world/windows.json's "bluetoothLe".
using System.Text.Json.Nodes;
using Bridge.Stubs;
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth;

public enum BluetoothConnectionStatus { Disconnected, Connected }

public sealed class BluetoothLEDevice : IDisposable
{
    readonly JsonObject _world;

    BluetoothLEDevice(JsonObject world) => _world = world;

    /// <summary>Connected only while the radio is on.</summary>
    public BluetoothConnectionStatus ConnectionStatus =>
        (bool)_world["connected"]! && Radio.IsOn(RadioKind.Bluetooth) ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

    public static string GetDeviceSelectorFromPairingState(bool paired) => "paired=" + paired;

    /// <summary>Null for an id that isn't a known device, as Windows answers.</summary>
    public static Task<BluetoothLEDevice?> FromIdAsync(string id) => Task.FromResult(
        Devices().FirstOrDefault(d => (string?)d["id"] == id) is { } d ? new BluetoothLEDevice(d) : null);

    internal static IEnumerable<JsonObject> Devices() => World.Windows["bluetoothLe"]!.AsArray().Select(d => d!.AsObject());

    public void Dispose()
    {
    }
}
