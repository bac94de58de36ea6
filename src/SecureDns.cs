using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;
using Bridge.Desktop.Contracts;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;

namespace Bridge.Desktop;

/// Encrypted DNS (DNS over HTTPS). Changing it needs an administrator, so the app runs itself
/// elevated with --secure-dns, and records what it did, so the uninstaller only undoes its own change.
internal static class SecureDns
{
    static readonly PackageStore Store = PackageStore.For("bridge-desktop");

    /// <summary>The resolvers turned on: each with its DNS-over-HTTPS template.</summary>
    static readonly (string Server, string Template)[] Servers =
    [
        ("1.1.1.1", "https://cloudflare-dns.com/dns-query"),
        ("1.0.0.1", "https://cloudflare-dns.com/dns-query"),
    ];

    public static bool Recorded => Store.Setting("secureDns") is { ValueKind: JsonValueKind.True };

    public static async Task<DnsState> Set(bool on)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--secure-dns " + (on ? "on" : "off"))
            {
                UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            }) ?? throw new InvalidOperationException("didn't start");
            await p.WaitForExitAsync();
            // Only a change that went through is recorded, so the state shown stays the truth.
            if (p.ExitCode != 0)
                return new() { On = Recorded, Error = "Windows didn't take the change, so nothing changed. Try again." };
            Store.Save("secureDns", on);
            return new() { On = Recorded };
        }
        catch (Win32Exception) // the prompt was declined
        {
            return new() { On = Recorded, Error = "Windows' prompt was declined, so nothing changed." };
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            Log.Error("dns: changing encrypted DNS", e);
            return new() { On = Recorded, Error = "Couldn't change encrypted DNS. Try again." };
        }
    }

    /// <summary>The administrator's half: the connected adapters' DNS, set or back to automatic. 0 when every step went through.</summary>
    public static int Apply(bool on)
    {
        var steps = new List<string>();
        if (on)
            steps.AddRange(Servers.Select(s =>
                $"dns add encryption server={s.Server} dohtemplate={s.Template} autoupgrade=yes udpfallback=no"));
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                     n.OperationalStatus == OperationalStatus.Up &&
                     n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)))
        {
            if (!on)
            {
                steps.Add($"interface ipv4 set dnsservers name=\"{adapter.Name}\" source=dhcp");
                continue;
            }
            steps.Add($"interface ipv4 set dnsservers name=\"{adapter.Name}\" source=static address={Servers[0].Server} register=primary validate=no");
            steps.AddRange(Servers.Skip(1).Select((s, i) =>
                $"interface ipv4 add dnsservers name=\"{adapter.Name}\" address={s.Server} index={i + 2} validate=no"));
        }
        foreach (var step in steps)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("netsh.exe", step) { UseShellExecute = false, CreateNoWindow = true })!;
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    Log.Warn($"dns: netsh {step} ended with {p.ExitCode}");
                    return p.ExitCode;
                }
            }
            catch (Win32Exception e)
            {
                Log.Error("dns: netsh " + step, e);
                return 1;
            }
        }
        Log.Info($"dns: encrypted DNS {(on ? "on" : "off")}");
        return 0;
    }
}
