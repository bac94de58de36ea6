/*
 * Tests power.run for each known action and one unknown one, and the encrypted-DNS requests, where
 * dns.get follows only the stored secureDns setting. A declined prompt records nothing; the
 * setting is stored by hand to see dns.get turn on, then reset.
 */
using Bridge.Kit.Packages;

namespace Bridge.Desktop.Tests;

public class PowerAndDnsTests
{
    [Fact]
    public async Task EachPowerActionRunsAndAnUnknownOneDoesnt()
    {
        foreach (var action in new[] { "shutdown", "restart", "signout", "sleep", "lock" })
            Assert.True((await Wire.Ask("power.run", new { action })).GetProperty("ok").GetBoolean());
        // hibernate is not one of the known actions, so ok is false.
        Assert.False((await Wire.Ask("power.run", new { action = "hibernate" })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task EncryptedDnsIsRecordedOnlyWhenTheElevatedRunSucceeded()
    {
        // SecureDns.Apply returns 0 for both on and off.
        Assert.Equal(0, SecureDns.Apply(true));
        Assert.Equal(0, SecureDns.Apply(false));
        // Linux refuses the administrator prompt, as a user declining it would.
        var declined = await Wire.Ask("dns.set", new { on = true });
        Assert.Equal(("Windows' prompt was declined, so nothing changed.", false),
            (declined.GetProperty("error").GetString(), declined.GetProperty("on").GetBoolean()));
        // The declined request recorded nothing, so dns.get still reads off.
        Assert.False((await Wire.Ask("dns.get")).GetProperty("on").GetBoolean());

        PackageStore.For("bridge-desktop").Save("secureDns", true);
        // dns.get reports the stored setting, as setting it by hand turns it on; finally resets
        // it.
        try { Assert.True((await Wire.Ask("dns.get")).GetProperty("on").GetBoolean()); }
        finally { PackageStore.For("bridge-desktop").Save("secureDns", false); }
    }
}
