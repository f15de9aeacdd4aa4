/*
 * Checks the Plugins host. It finds dialer plugins in a Plugins folder beside the program, stores
 * plugin settings and reads them back after a reload, passes firewall entries and an internet
 * adapter override to the NAT, and forwards client counts and idle calls to the loaded dialer. The
 * host is one shared instance, so the loading test closes what it loaded, and the other tests
 * install a RecordingDialer through Loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using FenteLix;
using Ixledor;
using Ixledor.Plugin;
using Xunit;

[Collection("Service")]
public class PluginsTests
{
    /// <summary>
    /// GetInstance hands every test the same host, so its state carries from test to test.
    /// </summary>
    readonly Plugins host = Plugins.GetInstance();

    public PluginsTests(ServiceFixture service)
    {
    }

    [Fact]
    public void LoadsAndClosesTheDialerPluginsBesideTheProgram()
    {
        // The folder is removed right after FindPlugins, and the assertions that follow show the
        // loaded plugin outlives it.
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
        Directory.CreateDirectory(folder);
        try
        {
            // Copies this test assembly, which holds RecordingDialer, as Dialers.dll so the scan
            // finds exactly one dialer.
            File.Copy(typeof(RecordingDialer).Assembly.Location, Path.Combine(folder, "Dialers.dll"), true);
            host.FindPlugins();
        }
        finally
        {
            Directory.Delete(folder, true);
        }

        AvailablePlugin loaded = Assert.Single(host.AvailableDialerPlugins);
        var dialer = Assert.IsType<RecordingDialer>(loaded.Instance);
        // Loading is expected to hand the plugin this host and call its Initialize.
        Assert.Same(host, dialer.Host);
        Assert.True(dialer.Initialized);
        Assert.EndsWith("Dialers.dll", loaded.AssemblyPath);

        host.ClosePlugins();
        // ClosePlugins disposes the plugin and empties the list.
        Assert.True(dialer.Disposed);
        Assert.Empty(host.AvailableDialerPlugins);

        // With no Plugins folder the host has no plugins, and asking or closing still works.
        host.FindPlugins();
        Assert.Empty(host.AvailableDialerPlugins);
        Assert.Null(host.GetSetting("no such plugin", "apn"));
        host.ClosePlugins();
    }

    [Fact]
    public void KeepsPluginSettingsAcrossARestart()
    {
        var dialer = new RecordingDialer().Loaded();
        host.InitializeSetting(dialer, new PluginSetting { Name = "apn", Value = "internet" });
        // A second InitializeSetting for the same name must not overwrite "internet", and neither
        // call notifies the plugin.
        host.InitializeSetting(dialer, new PluginSetting { Name = "apn", Value = "ignored" });
        host.AddOrUpdateSetting(dialer.Name, new PluginSetting { Name = "pin", Value = "1234" });
        // A setting can be addressed by plugin name or by GUID string, and both reach
        // SettingChanged. An unknown plugin name causes no call.
        host.AddOrUpdateSetting(dialer.GUID.ToString(), new PluginSetting { Name = "pin", Value = "4321" });
        host.AddOrUpdateSetting("no such plugin", new PluginSetting { Name = "pin", Value = "0000" });
        Assert.Equal(new[] { "setting pin=1234", "setting pin=4321" }, dialer.Calls);

        // A restart reads PluginSettings.xml again.
        typeof(Plugins).GetMethod("OpenSettings", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(host, null);

        // After the reload, each value comes back, including 4321 from the GUID-addressed update.
        Assert.Equal("internet", host.GetSetting(dialer.Name, "apn").Value);
        // A plugin can also be looked up by object, with a setting that carries only a Name.
        Assert.Equal("4321", host.GetSetting(dialer, new PluginSetting { Name = "pin" }).Value);
        Assert.Null(host.GetSetting(dialer.Name, "missing"));
        Assert.Null(host.GetSetting("no such plugin", "apn"));
    }

    [Fact]
    public void HandsFirewallEntriesAndTheInternetAdapterToTheNat()
    {
        var entry = new FirewallEntry { GUID = "{0B9F5E0A-8C2D-4E55-9C1B-6A0F1E2D3C4B}", action = FirewallAction.Block };
        entry.rules.Add(new FirewallPortRule { port = 8080 });
        entry.rules.Add(new FirewallProtocolRule { protocol = 17 });
        host.AddFirewallEntry(entry);
        // Adding the same entry twice must not fail, and the NAT keeps it under its GUID.
        host.AddFirewallEntry(entry);

        WinPkLib.NAT.FirewallEntryState state = WinPkLib.NAT.firewall[entry.GUID];
        Assert.Equal((int)FirewallAction.Block, state.action);
        // Port rules and protocol rules end up in separate lists on the NAT's state.
        Assert.Equal(new[] { 8080 }, state.ports);
        Assert.Equal(new[] { 17 }, state.protocols);
        host.RemoveFirewallEntry(entry);
        Assert.False(WinPkLib.NAT.firewall.ContainsKey(entry.GUID));

        host.OverrideInternetAdapterGuid("{6F1B0C2A-7D3E-4A5B-8C9D-0E1F2A3B4C5D}");
        // A string that does not parse as a GUID is ignored, so the earlier override stays.
        host.OverrideInternetAdapterGuid("not a guid");
        Assert.Equal("{6F1B0C2A-7D3E-4A5B-8C9D-0E1F2A3B4C5D}", WinPkLib.NAT.internetAdapter);

        Assert.Equal(Directories.Cache, host.GetFolderCache());
    }

    [Fact]
    public void HandsIdleAndClientCountEventsToEachDialerPlugin()
    {
        var dialer = new RecordingDialer().Loaded();
        Clients.SetClientList(new List<IxledorNOWClientData> {
            new IxledorNOWClientData { state = IxledorNOWClientState.Connected },
            new IxledorNOWClientData { state = IxledorNOWClientState.Removed },
            new IxledorNOWClientData { state = IxledorNOWClientState.Connected } });
        // Only Connected clients are counted: two of the three, leaving out the Removed one.
        Assert.Equal(new[] { "clients 2" }, dialer.Calls);

        // The idle timer as the service sets it, started anew so that its first call comes soon.
        var onIdle = (IdleTask.IdleDelegate)Delegate.CreateDelegate(typeof(IdleTask.IdleDelegate),
            typeof(Plugins).GetMethod("OnIdle", BindingFlags.Static | BindingFlags.NonPublic));
        // Installing the host's private OnIdle restarts the timer, and the dialer's first idle
        // call is expected with initialStart true.
        IdleTask.SetOnIdleFunction(onIdle);
        // Waits up to 100 × 100 ms, about ten seconds, because the idle call arrives on the
        // timer's thread.
        for (int waited = 0; waited < 100 && dialer.Calls.Count < 2; waited++)
            Thread.Sleep(100);
        // Takes the same lock RecordingDialer.OnIdle takes when it adds from that thread.
        lock (dialer.Calls)
            Assert.Equal(new[] { "clients 2", "idle True" }, dialer.Calls);
    }
}
