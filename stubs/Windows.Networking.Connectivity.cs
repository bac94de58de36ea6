// Stand-in for Windows on Linux: the Wi-Fi adapter's connection, from world/windows.json's "wifi".
using Windows.Devices.WiFi;

namespace Windows.Networking.Connectivity;

public enum NetworkAuthenticationType { None, Unknown, Open80211, SharedKey80211, Wpa, WpaPsk, WpaNone, Rsna, RsnaPsk, Ihv, Wpa3, Wpa3Sae, Owe, Wpa3Enterprise }

public sealed class NetworkSecuritySettings
{
    public NetworkAuthenticationType NetworkAuthenticationType { get; init; }
}

public sealed class NetworkAdapter
{
    /// <summary>Null while nothing is connected.</summary>
    public Task<ConnectionProfile?> GetConnectedProfileAsync() =>
        Task.FromResult(WiFiAdapter.Connected is { } ssid ? new ConnectionProfile(ssid) : null);
}

public sealed class ConnectionProfile(string ssid)
{
    /// <summary>
    /// Always true here, whereas Windows gives false for a wired connection's profile.
    /// </summary>
    public bool IsWlanConnectionProfile => true;

    public WlanConnectionProfileDetails WlanConnectionProfileDetails { get; } = new(ssid);
}

public sealed class WlanConnectionProfileDetails(string ssid)
{
    public string GetConnectedSsid() => ssid;
}
