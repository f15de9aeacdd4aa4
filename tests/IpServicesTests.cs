/*
 * Checks IpServices against the fixture's interfaces. It covers the netsh commands issued when the
 * hotspot's address scheme is set up and torn down, the refusal of those commands without a real
 * hotspot adapter, adapter lookups by GUID or MAC, IPv4 string conversion and route lookup. Each
 * netsh call shows in the in-memory log as the command followed by its output. For that reason
 * every test drains the log with Logged before acting and reads only its own lines afterward.
 */
using System.Linq;
using System.Net.NetworkInformation;
using FenteLix;
using Xunit;

[Collection("Service")]
public class IpServicesTests
{
    readonly ServiceFixture service;

    public IpServicesTests(ServiceFixture service)
    {
        this.service = service;
        // Fresh IP information keeps the chosen address independent of an earlier test's avoided
        // ranges or last address.
        IpChooser.SetIpInformation(new IpChooser.IpInformation());
        // Drains lines left by earlier tests.
        service.Logged();
    }

    [Theory]
    [InlineData(IxledorAPMode.ADHOC)]
    [InlineData(IxledorAPMode.OFF)]
    public void SetupIPSchemeSetsTheHotspotAddressAndDnsThroughNetsh(IxledorAPMode mode)
    {
        // Both ADHOC and OFF are expected to configure the adapter through netsh.
        ServiceFixture.SetHotspot(ServiceFixture.Tap, mode);

        Assert.True(IpServices.SetupIPScheme());
        string ip = IpChooser.GetUseableIp();
        string log = service.Logged();
        Assert.Contains("netsh interface ip set address " + ServiceFixture.Tap + " static " + ip + " 255.0.0.0\nOk.", log);
        Assert.Contains("netsh interface ip set dnsservers " + ServiceFixture.Tap + " static " + ip + " primary\nOk.", log);

        // Teardown returns both the address and DNS to DHCP.
        Assert.True(IpServices.TeardownIPScheme());
        log = service.Logged();
        Assert.Contains("netsh interface ip set address " + ServiceFixture.Tap + " dhcp\nOk.", log);
        Assert.Contains("netsh interface ip set dnsservers " + ServiceFixture.Tap + " dhcp\nOk.", log);
    }

    [Fact]
    public void AccessPointModeLeavesTheAdapterAlone()
    {
        ServiceFixture.SetHotspot(ServiceFixture.Tap, IxledorAPMode.AP);
        Assert.True(IpServices.SetupIPScheme());
        // AP mode reports success without issuing any netsh command.
        Assert.DoesNotContain("netsh", service.Logged());
    }

    [Fact]
    public void StaticAndDhcpCommandsRefuseWithoutAHotspotAdapter()
    {
        // An empty name and a name matching no interface both count as having no hotspot adapter.
        foreach (string adapter in new[] { string.Empty, "nosuchadapter" })
        {
            ServiceFixture.SetHotspot(adapter);
            Assert.False(IpServices.setHotspotStaticIp());
            Assert.False(IpServices.removeStaticIp("192.168.5.1"));
            // This call returns nothing, so only the log shows that it ran no netsh.
            IpServices.setHotspotDynamicIp();
            Assert.DoesNotContain("netsh", service.Logged());
        }
        ServiceFixture.SetHotspot(string.Empty);
        Assert.False(IpServices.SetupIPScheme());

        ServiceFixture.SetHotspot(ServiceFixture.Tap);
        // With a real hotspot, removeStaticIp succeeds and switches the adapter to DHCP.
        Assert.True(IpServices.removeStaticIp("192.168.5.1"));
        Assert.Contains("netsh interface ip set address " + ServiceFixture.Tap + " dhcp\nOk.", service.Logged());
    }

    [Fact]
    public void AnswersAdapterQueries()
    {
        ServiceFixture.SetHotspot(string.Empty);
        NetworkInterface tap = NetworkInterface.GetAllNetworkInterfaces().Single(n => n.Id == ServiceFixture.Tap);
        // This MAC has no separators, unlike the colon-joined form Adapters reports.
        string mac = string.Concat(tap.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));

        // With no hotspot set, the tap counts as an internet interface and answers the machine's
        // first IPv4 name server.
        Assert.Equal(ServiceFixture.NameServer(), IpServices.getDnsIpForInternetInterface(mac));
        // The name lookup is expected to accept the GUID braced and in upper case.
        Assert.Equal(ServiceFixture.Tap, IpServices.getNameForGuid("{" + ServiceFixture.Tap.ToUpper() + "}"));
        Assert.Equal(tap.Description, IpServices.getDescForGuid(ServiceFixture.Tap));
        Assert.Equal(ServiceFixture.TapIp, IpServices.GetLocalIp(ServiceFixture.Tap));
        Assert.Equal("10.213.1.254", IpServices.getGatewayIpForGuid(ServiceFixture.Tap));
        Assert.Equal("10.214.0.1", IpServices.getGatewayIpForGuid(ServiceFixture.Tun));

        Assert.Null(IpServices.getNameForGuid("nosuchadapter"));
        Assert.Null(IpServices.getDescForGuid("nosuchadapter"));
        Assert.Null(IpServices.GetLocalIp("nosuchadapter"));
        Assert.Null(IpServices.getGatewayIpForGuid("nosuchadapter"));

        // The hotspot adapter is no internet interface.
        ServiceFixture.SetHotspot(ServiceFixture.Tap);
        Assert.Null(IpServices.getDnsIpForInternetInterface(mac));
    }

    [Fact]
    public void ConvertsAddressesInNetworkOrder()
    {
        Assert.Equal(0x0100A8C0u, IpServices.IpStringToUlong("192.168.0.1"));
        Assert.Equal("10.213.1.5", IpServices.UlongToIpString(IpServices.IpStringToUlong("10.213.1.5")));
    }

    [Fact]
    public void FindsTheInterfaceThatRoutesADestination()
    {
        Assert.Equal(ServiceFixture.Tap, IpServices.GetBestIntefaceGuidForRoute("10.213.9.9"));
        Assert.Equal(ServiceFixture.Tap, IpServices.GetBestIntefaceGuidForRoute("10.215.0.7"));
        Assert.Equal(ServiceFixture.Tun, IpServices.GetBestIntefaceGuidForRoute("10.214.200.1"));
    }
}
