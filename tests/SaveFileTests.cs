/*
 * Checks that SaveFile writes every persisted value and reads it back, reads the older DataStorage
 * format and rewrites it in the new one, and falls back from a broken settings file to the backup
 * and then to defaults. SetEverything puts non-default values into each static holder the save
 * covers, and ResetEverything restores defaults, so any value seen after a reset and an open came
 * back from the file. The constructor deletes every Settings*.xml, main and backup alike, so no
 * earlier test's file is read.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using FenteLix;
using Ixledor;
using Xunit;

[Collection("Service")]
public class SaveFileTests
{
    public SaveFileTests(ServiceFixture service)
    {
        foreach (string file in Directory.GetFiles(Directories.Settings, "Settings*.xml"))
            File.Delete(file);
    }

    /// <summary>
    /// Directories.Settings ends with a separator, as the fixture sets it, so plain concatenation
    /// gives the file path.
    /// </summary>
    static string SettingsFile { get { return Directories.Settings + "Settings.xml"; } }

    static void SetEverything(string ssid)
    {
        HotspotSettings settings = IxledorNOWService.GetSettings();
        settings.ssid = ssid;
        settings.password = "secret";
        settings.internet = false;
        settings.internetGuid = "{11111111-2222-3333-4444-555555555555}";
        settings.currentAPGuid = "hotspot0";
        settings.currentAPMode = new IxledorMode(IxledorAPMode.ADHOC, IxledorAPEncrypt.WEP);
        settings.maxClients = 4;
        settings.running = true;
        // These holders live outside HotspotSettings, so each one needs its own check after
        // opening.
        IxledorNOWService.powerManagementState = PowerManagementState.RUNNING;
        IxledorNOWService.DefaultClientAccessRights = "guest";
        DualServer.SetNxDomainHandling(NxDomainState.OFF);
        DualServer.SetNxDomainIP("10.1.2.3");
        WinPkLib.NAT.SetUPnPServer(false);
        WinPkLib.NAT.SetUPnPForwarding(false);
        ConnectionPausing.Instance.SetUse(IxledorPausePolicy.ONNOINTERNET);
        // A single Disconnected client, so that the client list's round trip can be checked.
        Clients.SetClientList(new List<IxledorNOWClientData> { new IxledorNOWClientData { state = IxledorNOWClientState.Disconnected } });
        var ipInformation = new IpChooser.IpInformation();
        ipInformation.lastUsedIp = "192.168.7.1";
        // A single avoided range, so that the IP information's round trip can be checked.
        ipInformation.avoidedIps.Add(new IpChooser.AvoidedIPRange("10.9.0.0", "255.255.0.0"));
        IpChooser.SetIpInformation(ipInformation);
    }

    static void ResetEverything()
    {
        // A new HotspotSettings resets every hotspot field to its default in one step.
        IxledorNOWService.GetState().data = new HotspotSettings();
        IxledorNOWService.powerManagementState = PowerManagementState.NONE;
        IxledorNOWService.DefaultClientAccessRights = string.Empty;
        DualServer.SetNxDomainHandling(NxDomainState.ON);
        DualServer.SetNxDomainIP(string.Empty);
        WinPkLib.NAT.SetUPnPServer(true);
        WinPkLib.NAT.SetUPnPForwarding(true);
        ConnectionPausing.Instance.SetUse(IxledorPausePolicy.NEVER);
        Clients.SetClientList(new List<IxledorNOWClientData>());
        IpChooser.SetIpInformation(new IpChooser.IpInformation());
    }

    [Fact]
    public void SaveAndOpenKeepEveryValue()
    {
        SetEverything("Round trip");
        // Even the first save leaves a Settings_bak.xml beside the main file.
        SaveFile.Save();
        Assert.True(File.Exists(Directories.Settings + "Settings_bak.xml"));

        ResetEverything();
        SaveFile.OpenSettings();

        HotspotSettings settings = IxledorNOWService.GetSettings();
        Assert.Equal("Round trip", settings.ssid);
        Assert.Equal("secret", settings.password);
        Assert.False(settings.internet);
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", settings.internetGuid);
        Assert.Equal("hotspot0", settings.currentAPGuid);
        Assert.Equal(IxledorAPMode.ADHOC, settings.currentAPMode.mode);
        Assert.Equal(IxledorAPEncrypt.WEP, settings.currentAPMode.encryption);
        Assert.Equal(4, settings.maxClients);
        Assert.True(settings.running);
        Assert.Equal(PowerManagementState.RUNNING, IxledorNOWService.powerManagementState);
        Assert.Equal("guest", IxledorNOWService.DefaultClientAccessRights);
        Assert.Equal(NxDomainState.OFF, DualServer.GetNxDomainHandling());
        Assert.Equal("10.1.2.3", DualServer.GetNxDomainIP());
        Assert.False(WinPkLib.NAT.GetUPnPServer());
        Assert.False(WinPkLib.NAT.GetUPnPForwarding());
        Assert.Equal(IxledorPausePolicy.ONNOINTERNET, ConnectionPausing.Instance.GetUsePolicy());
        Assert.Equal(IxledorNOWClientState.Disconnected, Assert.Single(Clients.GetClientList()).state);
        IpChooser.IpInformation ipInformation = IpChooser.GetIpInformation();
        Assert.Equal("192.168.7.1", ipInformation.lastUsedIp);
        Assert.Equal(IpServices.IpStringToUlong("10.9.0.0"), Assert.Single(ipInformation.avoidedIps).ip);
        // SetEverything set no blacklist, yet two blacklisted ranges are expected after opening.
        Assert.Equal(2, ipInformation.blackListedIps.Count);
    }

    [Fact]
    public void OpenSettingsReadsTheOldFormat()
    {
        ResetEverything();
        // The older DataStorage format is written with a plain XmlSerializer to the path
        // OpenSettings reads.
        var old = new SaveFile.DataStorage();
        old.ssid = "Old hotspot";
        old.password = "oldpass";
        old.currentAPGuid = "old0";
        old.maxClients = 3;
        old.running = true;
        old.nxDomain = NxDomainState.OFF;
        old.useUPnPServer = false;
        using (var writer = new StreamWriter(SettingsFile))
            new XmlSerializer(typeof(SaveFile.DataStorage)).Serialize(writer, old);

        SaveFile.OpenSettings();

        HotspotSettings settings = IxledorNOWService.GetSettings();
        Assert.Equal("Old hotspot", settings.ssid);
        Assert.Equal("oldpass", settings.password);
        Assert.Equal("old0", settings.currentAPGuid);
        Assert.Equal(3, settings.maxClients);
        // Running was written as true in the old file, yet it is expected to open as false.
        Assert.False(settings.running);
        Assert.Equal(NxDomainState.OFF, DualServer.GetNxDomainHandling());
        Assert.False(WinPkLib.NAT.GetUPnPServer());
        // Opening saves the settings again, in the new format.
        Assert.Contains("<IxledorSaveFileXml", File.ReadAllText(SettingsFile));
    }

    [Fact]
    public void OpenSettingsFallsBackToTheBackupThenToDefaults()
    {
        SetEverything("From backup");
        SaveFile.Save();
        // Corrupts the main file after a save; the backup still holds "From backup".
        File.WriteAllText(SettingsFile, "not settings");
        ResetEverything();

        SaveFile.OpenSettings();
        Assert.Equal("From backup", IxledorNOWService.GetSettings().ssid);
        // Recovering from the backup also rewrites the main file with the recovered values.
        Assert.Contains("From backup", File.ReadAllText(SettingsFile));

        File.WriteAllText(SettingsFile, "not settings");
        File.WriteAllText(Directories.Settings + "Settings_bak.xml", "not settings either");
        SaveFile.OpenSettings();
        // When both files are unreadable, the defaults apply: this ssid, no hotspot adapter and no
        // clients.
        Assert.Equal("IxleDor PRO", IxledorNOWService.GetSettings().ssid);
        Assert.Equal(string.Empty, IxledorNOWService.GetHotspotNIC());
        Assert.Empty(Clients.GetClientList());
    }
}
