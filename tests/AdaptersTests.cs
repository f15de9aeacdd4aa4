/*
 * Checks how Adapters reports this machine's interfaces, folds in the adapters a loaded dialer
 * plugin offers, starts and stops NAT for the hotspot adapter, and finds the DNS server for a WAN
 * link's MAC. Every test shares the ServiceFixture state. The constructor therefore clears the
 * hotspot choice and installs a fresh RecordingDialer with no adapters, so that one test's hotspot
 * or plugin adapters never reach the next.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using FenteLix;
using Ixledor.Plugin;
using Xunit;

[Collection("Service")]
public class AdaptersTests
{
    /// <summary>
    /// The Type value expected for a WAN link: the tun, which has no MAC, must carry it and the tap
    /// must not.
    /// </summary>
    const uint Wan = 3;

    public AdaptersTests(ServiceFixture service)
    {
        // An empty name means neither test interface counts as the hotspot until a test sets one.
        ServiceFixture.SetHotspot(string.Empty);
        // Replaces any dialer list a previous test left with a single plugin whose adapter list is
        // empty.
        new RecordingDialer().Loaded();
    }

    static IxledorNOWInterfaceData Adapter(IEnumerable<IxledorNOWInterfaceData> adapters, string guid)
    {
        // SingleOrDefault returns null for an absent GUID, which the merge test needs to show the
        // tun was dropped. It throws on a duplicate, so a GUID listed twice fails the test.
        return adapters.SingleOrDefault(a => a.Guid == guid);
    }

    [Fact]
    public void ListsTheDriversAdaptersAndWanLinks()
    {
        IxledorNOWInterfaceData[] adapters = Adapters.GetAdapters();

        IxledorNOWInterfaceData tap = Adapter(adapters, ServiceFixture.Tap);
        NetworkInterface tapInterface = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == ServiceFixture.Tap);
        Assert.Equal(ServiceFixture.Tap, tap.Name);
        Assert.Equal(ServiceFixture.TapIp, tap.Ip);
        // The expected MAC is the tap's hardware address as upper-case hex pairs joined by colons.
        Assert.Equal(string.Join(":", tapInterface.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))), tap.Mac);
        // Speed is expected as the interface's bits per second divided by 1024, so a 10,000,000
        // b/s link reads 9765.625.
        Assert.Equal(tapInterface.Speed / 1024.0, tap.Speed);
        Assert.NotEqual(Wan, tap.Type);
        Assert.Equal(InterfaceState.ENABLED, tap.State);

        IxledorNOWInterfaceData tun = Adapter(adapters, ServiceFixture.Tun);
        Assert.Equal(Wan, tun.Type);
        Assert.Equal(ServiceFixture.TunIp, tun.Ip);
        // With no hardware address the tun reads as six zero pairs, and it carries no plugin
        // settings.
        Assert.Equal("00:00:00:00:00:00", tun.Mac);
        Assert.Empty(tun.settings);
    }

    [Fact]
    public void MergesTheDialerPluginsAdapters()
    {
        var dialer = new RecordingDialer().Loaded();
        // The GUID is the tap's in upper case, so the merge must match GUIDs regardless of case.
        // The assertions below expect this update's name, speed and settings to replace the tap's,
        // while the tap keeps its own IP.
        var update = new PluggableAdapter { GUID = ServiceFixture.Tap.ToUpper(), Name = "Dialer's tap", Speed = 5, hasInternet = true };
        update.settings.Add(new PluginSetting { Name = "apn", Value = "internet" });
        var added = new PluggableAdapter { GUID = "dialer0", Name = "Dialer link", Ip = "10.216.0.2", Mac = "AA:BB:CC:DD:EE:FF" };
        // Naming the tun here lets the added link hide it, so the tun is expected to be missing
        // from the enabled list.
        added.overriddenGuids.Add(ServiceFixture.Tun);
        // Both adapters point back at the dialer so that the merged entries' dialerPlugin can be
        // checked with Assert.Same.
        added.dialerInterface = update.dialerInterface = dialer;
        dialer.Adapters.Add(update);
        dialer.Adapters.Add(added);

        List<IxledorNOWInterfaceData> adapters = Adapters.GetEnabledAdapters();

        IxledorNOWInterfaceData tap = Adapter(adapters, ServiceFixture.Tap);
        Assert.Equal("Dialer's tap", tap.Name);
        Assert.Equal(ServiceFixture.TapIp, tap.Ip);
        Assert.Equal(5, tap.Speed);
        Assert.Same(dialer, tap.dialerPlugin);
        PluginSettingCollection settings = Assert.Single(tap.settings);
        // Settings are grouped per plugin under the dialer's GUID string and keyed by setting
        // name.
        Assert.Equal(dialer.GUID.ToString(), settings.guid);
        Assert.Equal("internet", settings.settings["apn"].Value);

        Assert.Null(Adapter(adapters, ServiceFixture.Tun));

        IxledorNOWInterfaceData link = Adapter(adapters, "dialer0");
        Assert.Equal("Dialer link", link.Name);
        Assert.Equal("10.216.0.2", link.Ip);
        // The added link is expected to be reported as a WAN link, though nothing on it sets a
        // Type.
        Assert.Equal(Wan, link.Type);
        Assert.Same(dialer, link.dialerPlugin);
    }

    [Fact]
    public void StartsAndStopsTheNatForTheHotspotAdapter()
    {
        // With no hotspot adapter set, StartNat refuses and NAT stays stopped.
        Assert.False(Adapters.StartNat());
        Assert.False(WinPkLib.NAT.running);

        ServiceFixture.SetHotspot(ServiceFixture.Tap);
        IxledorNOWService.GetSettings().internetGuid = "eth-internet";
        // An entry added before the start lets the test check that StopNat clears the firewall
        // table.
        WinPkLib.NAT.AddFirewallEntry("entry", 0);
        Assert.True(Adapters.StartNat());
        Assert.True(WinPkLib.NAT.running);
        Assert.Equal("eth-internet", WinPkLib.NAT.internetGuid);
        // The private adapter must be the MAC the driver library reports and must not be empty.
        Assert.Equal(DriverLib.DriverLib.GetPrivateAdapterMac(), WinPkLib.NAT.privateAdapter);
        Assert.NotEmpty(WinPkLib.NAT.privateAdapter);

        Assert.True(Adapters.StopNat());
        Assert.False(WinPkLib.NAT.running);
        Assert.Empty(WinPkLib.NAT.firewall);
    }

    [Fact]
    public void AnswersTheDnsOfAWanLinksInterface()
    {
        // The all-zero MAC belongs to the tun, so the lookup is expected to return the machine's
        // first IPv4 name server. An unknown MAC yields null.
        Assert.Equal(ServiceFixture.NameServer(), Adapters.IsAdapterPrivateAndReturnDNS("00:00:00:00:00:00"));
        Assert.Null(Adapters.IsAdapterPrivateAndReturnDNS("AA:BB:CC:DD:EE:FF"));
    }
}
