/*
 * Exercises how IpChooser picks a hotspot address. It must skip ranges used on this machine and
 * blacklisted ranges, keep the last address while it still fits, drop stale avoided ranges when
 * nothing else fits, and answer empty when every address is excluded. IpChooser holds its
 * information statically across tests, so each test installs its own with SetIpInformation before
 * checking.
 */
using System;
using FenteLix;
using Xunit;

[Collection("Service")]
public class IpChooserTests
{
    public IpChooserTests(ServiceFixture service)
    {
        // Tests that need no hotspot clear this themselves.
        ServiceFixture.SetHotspot(ServiceFixture.Tap);
    }

    /// <summary>
    /// Builds a range from a dotted base address and a dotted mask.
    /// </summary>
    static IpChooser.AvoidedIPRange Range(string ip, string mask)
    {
        return new IpChooser.AvoidedIPRange(ip, mask);
    }

    /// <summary>
    /// Blacklists every candidate but 10.212 to 10.215, so the choice is left to the avoided
    /// ranges: the fixture's tap and tun hold 10.213.0.0/16 and 10.214.0.0/16.
    /// </summary>
    static IpChooser.IpInformation OnlyTenTwoHundredTwelveToFifteen()
    {
        var information = new IpChooser.IpInformation();
        // The 10.x masks cover 10.0–10.127, 10.128–10.191, 10.192–10.207, 10.208–10.211,
        // 10.216–10.223 and 10.224–10.255, leaving 10.212 to 10.215.
        foreach (var range in new[] { Range("192.168.0.0", "255.255.0.0"), Range("172.16.0.0", "255.240.0.0"),
            Range("10.0.0.0", "255.128.0.0"), Range("10.128.0.0", "255.192.0.0"), Range("10.192.0.0", "255.240.0.0"),
            Range("10.208.0.0", "255.252.0.0"), Range("10.216.0.0", "255.248.0.0"), Range("10.224.0.0", "255.224.0.0") })
            information.blackListedIps.Add(range);
        return information;
    }

    [Fact]
    public void PicksAnAddressOutsideThisMachinesSubnetsAndKeepsIt()
    {
        IpChooser.SetIpInformation(OnlyTenTwoHundredTwelveToFifteen());
        ServiceFixture.SetHotspot(string.Empty);

        // With no hotspot, both the tap's 10.213/16 and the tun's 10.214/16 clash, so only the
        // first host of 10.212 or 10.215 can come back.
        string ip = IpChooser.GetUseableIp(true);
        Assert.Contains(ip, new[] { "10.212.0.1", "10.215.0.1" });
        // Asking again, with or without true, must return the same remembered address.
        Assert.Equal(ip, IpChooser.GetUseableIp());
        Assert.Equal(ip, IpChooser.GetUseableIp(true));

        // The hotspot adapter's own subnet does not count as a clash.
        ServiceFixture.SetHotspot(ServiceFixture.Tap);
        IpChooser.SetIpInformation(OnlyTenTwoHundredTwelveToFifteen());
        // Seeding lastUsedIp inside the tap's subnet shows that a remembered address in the
        // hotspot's own subnet is kept.
        IpChooser.GetIpInformation().lastUsedIp = "10.213.0.1";
        Assert.Equal("10.213.0.1", IpChooser.GetUseableIp(true));

        // An address that now clashes is given up.
        ServiceFixture.SetHotspot(string.Empty);
        Assert.Contains(IpChooser.GetUseableIp(true), new[] { "10.212.0.1", "10.215.0.1" });
    }

    [Fact]
    public void DropsStaleRangesWhenNothingFits()
    {
        var information = new IpChooser.IpInformation();
        information.blackListedIps.Add(Range("192.168.0.0", "255.255.0.0"));
        information.blackListedIps.Add(Range("172.16.0.0", "255.240.0.0"));
        var stale = Range("10.0.0.0", "255.0.0.0");
        // Dated a day back, this 10/8 range is stale. With 192.168/16 and 172.16/12 blacklisted
        // nothing else fits, so dropping it is the only way to reach a 10. address.
        stale.lastSeen = DateTime.Now.AddDays(-1);
        information.avoidedIps.Add(stale);
        IpChooser.SetIpInformation(information);

        string ip = IpChooser.GetUseableIp(true);
        Assert.StartsWith("10.", ip);
        Assert.DoesNotContain(stale, IpChooser.GetIpInformation().avoidedIps);
    }

    [Fact]
    public void AnswersEmptyWhenNoAddressFits()
    {
        var information = new IpChooser.IpInformation();
        information.blackListedIps.Add(Range("0.0.0.0", "0.0.0.0"));
        information.lastUsedIp = "192.168.3.1";
        IpChooser.SetIpInformation(information);
        ServiceFixture.SetHotspot(string.Empty);

        Assert.Equal(string.Empty, IpChooser.GetUseableIp(true));
        Assert.Equal(string.Empty, IpChooser.GetIpInformation().lastUsedIp);
        // This machine's own subnets, seen during the call, stay avoided.
        Assert.Contains(IpChooser.GetIpInformation().avoidedIps, r => r.ip == IpServices.IpStringToUlong("10.213.0.0"));
    }
}
