/*
 * Reads and changes the PC's Wi-Fi through the WinRT WiFiAdapter and Radio APIs. Get builds a
 * WifiState snapshot: it finds the adapter, checks the Wi-Fi radio, reads the connected SSID and
 * reduces the adapter's latest network report to one row per name. Set acts on an action string:
 * it opens Windows pages, scans, connects, disconnects or switches the radio. Both share static
 * fields for the adapter, a scanning flag and the running scan task, so Get can report a scan that
 * Set started. Exceptions are caught and returned as a user-facing Error instead of being thrown.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Devices.Radios;
using Windows.Devices.WiFi;
using Windows.Networking.Connectivity;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Desktop;

/// Wi-Fi over WinRT WiFiAdapter.

static class Wifi
{
    /// <summary>
    /// Cached by Adapter. It stays null while access is denied or no adapter exists, so each later
    /// call asks again.
    /// </summary>
    static WiFiAdapter? _adapter;
    /// <summary>
    /// True only while ScanAsync runs. Get copies it into WifiState.Scanning.
    /// </summary>
    static bool _scanning;
    /// <summary>
    /// The scan in flight. Concurrent "scan" actions await this same task.
    /// </summary>
    static Task? _scan;

    static async Task Scan (WiFiAdapter a)
    {
        try
        {
            // Set before awaiting so that a Get during the scan reports Scanning.
            _scanning = true;
            await a.ScanAsync();
        }
        catch (COMException e) when (e.HResult == unchecked((int)0x80004004))
        {
            // Windows aborted the scan.
        }
        finally
        {
            // Runs on abort or any other failure. Other exceptions still reach the awaiting Set.
            _scanning = false;
            _scan = null;
        }
    }

    static async Task<WiFiAdapter?> Adapter()
    {
        if (_adapter != null) return _adapter;
        // Anything but Allowed returns null, and Get treats that as blocked.
        if (await WiFiAdapter.RequestAccessAsync() != WiFiAccessStatus.Allowed) return null;
        var all = await WiFiAdapter.FindAllAdaptersAsync();
        return _adapter = all.FirstOrDefault();
    }

    static async Task<Radio?> RadioOf (RadioKind kind)
    {
        try
        {
            // The access result is ignored. Any exception returns null, so a failure looks the
            // same as a missing radio.
            await Radio.RequestAccessAsync();
            return (await Radio.GetRadiosAsync()).FirstOrDefault(r => r.Kind == kind);
        }
        catch { return null; }
    }

    public static async Task<WifiState> Get()
    {
        var s = new WifiState();
        try
        {
            var adapter = await Adapter();
            // Without an adapter, the radio probe still reports whether Wi-Fi exists and is on.
            if (adapter == null)
            {
                // Opening Windows' list needs no access.
                s.Blocked = true;
                s.Error = "Windows only shows apps the Wi-Fi networks nearby while Location is on. Use Windows' own Wi-Fi list, or turn Location on.";
                var probe = await RadioOf(RadioKind.WiFi);
                s.Available = probe != null;
                s.On        = probe?.State == RadioState.On;
                return s;
            }

            s.Available = true;
            var radio = await RadioOf(RadioKind.WiFi);
            s.On = radio?.State == RadioState.On;
            // With the radio off, no networks are read and no Error is set.
            if (!s.On) return s;

            // ConnectedSsid is the one the adapter associated with: the SSID string a plain profile doesn't carry,
            // which profile[FullProfileName] can miss until the profile syncs.
            var profile = await adapter.NetworkAdapter.GetConnectedProfileAsync();
            // Null unless the profile is a WLAN connection.
            var connected = profile?.IsWlanConnectionProfile == true ? profile.WlanConnectionProfileDetails.GetConnectedSsid() : null;

            // One network per name, the strongest one.
            foreach (var group in adapter.NetworkReport.AvailableNetworks.Where(n => !string.IsNullOrEmpty(n.Ssid)).GroupBy(n => n.Ssid))
            {
                // Keeps the strongest entry. For example, two entries named the same with 2 and 4
                // bars give one 4-bar row.
                var n = group.OrderByDescending(n => n.SignalBars).First();
                var network = new WifiNetwork
                {
                    Ssid    = n.Ssid,
                    Bars    = n.SignalBars,
                    Secured = n.SecuritySettings.NetworkAuthenticationType is not (NetworkAuthenticationType.Open80211 or NetworkAuthenticationType.None),
                };
                // The connected network goes only into Connected and never into Networks.
                if (n.Ssid == connected) s.Connected = network; else s.Networks.Add(network);
            }

            // The adapter knows the connected name before a report lists the network; a row built from it
            // keeps the list complete.
            if (connected != null && s.Connected == null) s.Connected = new() { Ssid = connected, Bars = 4, Secured = true };

            // Strongest first.
            s.Networks.Sort((x, y) => y.Bars.CompareTo(x.Bars));
            s.Scanning = _scanning;
            // Networks leaves out the connected row, so a PC that sees only its own network still
            // gets this message.
            if (s.Networks.Count == 0 && !_scanning)
                s.Error = "No networks found. Windows may need location access turned on for apps to see Wi-Fi names.";
        }
        catch (Exception e)
        {
            Log.Error("wifi: reading", e);
            s.Error = "Couldn't read Wi-Fi. Check that Wi-Fi is on, then try again.";
        }
        return s;
    }

    public static async Task<Result> Set (WifiSet s)
    {
        try
        {
            switch (s.Action)
            {
                case "windows": Open("ms-availablenetworks:"); return Ok();    // Windows' own full-screen network list
                case "location": Open("ms-settings:privacy-location"); return Ok();    // location gates the full list

                case "scan":
                    if (await Adapter() is { } scanner)
                    {
                        // One scan at a time: a second press waits for the running one.
                        _scan ??= Scan(scanner);
                        // An exception from the scan reaches the catch below and returns Fail.
                        await _scan;
                        // If Scan finishes before ??= stores its task, its finally runs first, and
                        // the completed task would stay stored; this line clears it.
                        if (_scan?.IsCompleted == true) _scan = null;
                    }
                    return Ok();

                case "disconnect":
                    (await Adapter())?.Disconnect();
                    return Ok();

                case "connect":
                    // A missing SSID falls through to "Unknown Wi-Fi action".
                    if (s.Ssid == null) break;
                    // Searches the last report without scanning again and picks the strongest
                    // entry with that name.
                    if (await Adapter() is not { } a || a.NetworkReport.AvailableNetworks
                            .Where(n => n.Ssid == s.Ssid).OrderByDescending(n => n.SignalBars).FirstOrDefault() is not { } network)
                        return Fail($"{s.Ssid} isn't in range any more.");
                    // An empty password connects without a credential, as for an open network.
                    var result = string.IsNullOrEmpty(s.Password) ? await a.ConnectAsync(network, WiFiReconnectionKind.Automatic)
                        : await a.ConnectAsync(network, WiFiReconnectionKind.Automatic,
                            new Windows.Security.Credentials.PasswordCredential { Password = s.Password });
                    return result.ConnectionStatus switch
                    {
                        WiFiConnectionStatus.Success       => Ok(),
                        WiFiConnectionStatus.InvalidCredential => Fail("Wrong password. Check it and try again."),
                        _                                  => Fail($"Couldn't connect to {s.Ssid}. Move closer to it or try again."),
                    };

                case "power":
                    if (await RadioOf(RadioKind.WiFi) is not { } r) return Fail("This PC's Wi-Fi wasn't found. Check that it's turned on in Windows.");
                    // A null On counts as off.
                    return await r.SetStateAsync(s.On == true ? RadioState.On : RadioState.Off) == RadioAccessStatus.Allowed
                        ? Ok() : Fail("Couldn't turn Wi-Fi " + (s.On == true ? "on" : "off"));
            }
            return Fail("Unknown Wi-Fi action");
        }
        catch (Exception e)
        {
            Log.Error("wifi: " + s.Action, e);
            return Fail("Wi-Fi didn't respond. Try again in a moment.");
        }
    }

    // Open a document, not an app: UseShellExecute hands the URI to the shell.
    static void Open (string address)
    {
        // The shell opens the address and the Process handle is disposed at once.
        using var p = Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
    }

    static Result Ok() => new() { Ok = true };

    /// <summary>
    /// Error carries text meant for the user.
    /// </summary>
    static Result Fail (string why) => new() { Ok = false, Error = why };
}
