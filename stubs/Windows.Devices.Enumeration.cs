// Stand-in for Windows on Linux: the device search, which knows the paired Bluetooth LE devices.
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration;

public sealed class DeviceInformation
{
    public string Id { get; private init; } = "";
    public string Name { get; private init; } = "";

    /// <summary>Every world device is paired, so only the paired selector finds them.</summary>
    public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector) =>
        Task.FromResult<IReadOnlyList<DeviceInformation>>(selector != BluetoothLEDevice.GetDeviceSelectorFromPairingState(true) ? [] :
            BluetoothLEDevice.Devices().Select(d => new DeviceInformation { Id = (string)d["id"]!, Name = (string?)d["name"] ?? "" }).ToList());
}
