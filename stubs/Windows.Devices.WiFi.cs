// Stand-in for Windows on Linux: the Wi-Fi adapter and the networks in range, from world/windows.json's "wifi".
using System.Text.Json.Nodes;
using Bridge.Stubs;
using Windows.Devices.Radios;
using Windows.Networking.Connectivity;
using Windows.Security.Credentials;

namespace Windows.Devices.WiFi;

public enum WiFiAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

public enum WiFiReconnectionKind { Automatic, Manual }

public enum WiFiConnectionStatus { UnspecifiedFailure, Success, AccessRevoked, InvalidCredential, NetworkNotAvailable, Timeout, UnsupportedAuthenticationProtocol }

public sealed class WiFiAvailableNetwork
{
    internal JsonObject World { get; init; } = null!;
    public string Ssid => (string?)World["ssid"] ?? "";
    public byte SignalBars => (byte)World["bars"]!;
    public NetworkSecuritySettings SecuritySettings => new()
    {
        NetworkAuthenticationType = Bridge.Stubs.World.Enum<NetworkAuthenticationType>(World["auth"]),
    };
}

public sealed class WiFiNetworkReport
{
    public required IReadOnlyList<WiFiAvailableNetwork> AvailableNetworks { get; init; }
}

public sealed class WiFiConnectionResult
{
    public WiFiConnectionStatus ConnectionStatus { get; init; }
}

public sealed class WiFiAdapter
{
    static JsonObject Wifi => World.Part("wifi");

    public NetworkAdapter NetworkAdapter { get; } = new();

    /// <summary>The networks the radio hears: none while it is off.</summary>
    public WiFiNetworkReport NetworkReport
    {
        get
        {
            lock (World.Gate)
                return new()
                {
                    AvailableNetworks = !Radio.IsOn(RadioKind.WiFi) ? [] :
                        Wifi["networks"]!.AsArray().Select(n => new WiFiAvailableNetwork { World = n!.AsObject() }).ToList(),
                };
        }
    }

    public static Task<WiFiAccessStatus> RequestAccessAsync() => Task.FromResult(World.Enum<WiFiAccessStatus>(Wifi["access"]));

    /// <summary>
    /// Always exactly one adapter here, whatever hardware there is, whereas Windows lists the Wi-Fi
    /// adapters it finds.
    /// </summary>
    public static Task<IReadOnlyList<WiFiAdapter>> FindAllAdaptersAsync() => Task.FromResult<IReadOnlyList<WiFiAdapter>>([new WiFiAdapter()]);

    /// <summary>A scan takes a moment, as a real one does.</summary>
    public Task ScanAsync() => Task.Delay(1500);

    public void Disconnect()
    {
        lock (World.Gate) Wifi["connected"] = null;
    }

    public Task<WiFiConnectionResult> ConnectAsync(WiFiAvailableNetwork network, WiFiReconnectionKind kind) =>
        ConnectAsync(network, kind, null);

    /// <summary>An open network needs no password; a secured one needs its own.</summary>
    public Task<WiFiConnectionResult> ConnectAsync(WiFiAvailableNetwork network, WiFiReconnectionKind kind, PasswordCredential? credential)
    {
        WiFiConnectionStatus status;
        lock (World.Gate)
        {
            var open = network.SecuritySettings.NetworkAuthenticationType is NetworkAuthenticationType.Open80211 or NetworkAuthenticationType.None;
            status = !NetworkReport.AvailableNetworks.Any(n => n.Ssid == network.Ssid) ? WiFiConnectionStatus.NetworkNotAvailable
                : open || credential?.Password == (string?)network.World["password"] ? WiFiConnectionStatus.Success
                : WiFiConnectionStatus.InvalidCredential;
            if (status == WiFiConnectionStatus.Success) Wifi["connected"] = network.Ssid;
        }
        return Task.FromResult(new WiFiConnectionResult { ConnectionStatus = status });
    }

    internal static string? Connected
    {
        get { lock (World.Gate) return Radio.IsOn(RadioKind.WiFi) ? (string?)Wifi["connected"] : null; }
    }
}
