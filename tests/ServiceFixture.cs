using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FenteLix;
using Ixledor;
using Ixledor.Plugin;
using log4net.Appender;
using log4net.Config;
using Xunit;

/// <summary>
/// The service's tests share its static state: settings in a temporary folder, stubs/ on PATH,
/// the log kept in memory, and two interfaces of their own: a tap (with a MAC, the hotspot's
/// kind) and a tun (no MAC, which the driver stand-in counts as a WAN link).
/// </summary>
public class ServiceFixture : IDisposable
{
    public const string Tap = "fltest1tap", Tun = "fltest1tun";
    public const string TapIp = "10.213.1.5", TunIp = "10.214.2.5";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "fentelix-tests-" + Guid.NewGuid().ToString("N"));
    public readonly MemoryAppender Log = new MemoryAppender();

    public ServiceFixture()
    {
        Directories.Settings = Path.Combine(Folder, "Settings") + Path.DirectorySeparatorChar;
        Directories.Cache = Path.Combine(Folder, "Cache") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(Directories.Settings);
        string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../FenteLix/stubs"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        BasicConfigurator.Configure(Log);

        RemoveInterfaces();
        Ip("tuntap add mode tap dev " + Tap);
        Ip("addr add " + TapIp + "/16 dev " + Tap);
        Ip("link set " + Tap + " up");
        Ip("route add 10.215.0.0/24 via 10.213.1.254 dev " + Tap);
        Ip("tuntap add mode tun dev " + Tun);
        Ip("addr add " + TunIp + "/16 dev " + Tun);
        Ip("link set " + Tun + " up");
    }

    static void Ip(string arguments)
    {
        var info = new ProcessStartInfo("ip", arguments) { UseShellExecute = false, RedirectStandardError = true };
        using (Process ip = Process.Start(info))
        {
            ip.StandardError.ReadToEnd();
            ip.WaitForExit();
        }
    }

    static void RemoveInterfaces()
    {
        Ip("link del " + Tap);
        Ip("link del " + Tun);
    }

    public void Dispose()
    {
        RemoveInterfaces();
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }

    /// <summary>
    /// What was logged since the last call.
    /// </summary>
    public string Logged()
    {
        string text = string.Join("\n", Log.GetEvents().Select(e => e.RenderedMessage));
        Log.Clear();
        return text;
    }

    /// <summary>
    /// The first IPv4 name server of this machine, as its resolver is set up.
    /// </summary>
    public static string NameServer()
    {
        foreach (string line in File.ReadAllLines("/etc/resolv.conf"))
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            System.Net.IPAddress address;
            if (words.Length > 1 && words[0] == "nameserver" && System.Net.IPAddress.TryParse(words[1], out address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                return words[1];
        }
        return null;
    }

    public static void SetHotspot(string adapter, IxledorAPMode mode = IxledorAPMode.ADHOC)
    {
        IxledorNOWService.GetSettings().currentAPGuid = adapter;
        IxledorNOWService.GetSettings().currentAPMode = new IxledorMode(mode, IxledorAPEncrypt.WPA2);
    }
}

[CollectionDefinition("Service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>
{
}

/// <summary>
/// A dialer plugin that records what the service asks of it.
/// </summary>
public class RecordingDialer : IDialerPlugin
{
    public IPluginHost Host { get; set; }
    public string Name { get { return "Recording dialer"; } }
    public Guid GUID { get { return new Guid("6C1C2D9E-5B1A-4F0E-9A53-2F1D8E7B4A10"); } }
    public bool Initialized, Disposed;
    public List<PluggableAdapter> Adapters = new List<PluggableAdapter>();
    public List<string> Calls = new List<string>();

    public void Initialize() { Initialized = true; }
    public void Dispose() { Disposed = true; }
    public void SettingChanged(PluginSetting setting) { Calls.Add("setting " + setting.Name + "=" + setting.Value); }
    public List<PluggableAdapter> GetAdapters() { return Adapters; }
    public void OnIdle(bool initialStart) { lock (Calls) Calls.Add("idle " + initialStart); }
    public void OnClientConnect(int connectedClients) { Calls.Add("clients " + connectedClients); }

    /// <summary>
    /// Makes this plugin the only one the service has loaded.
    /// </summary>
    public RecordingDialer Loaded()
    {
        var plugins = new AvailablePlugins();
        plugins.Add(new AvailablePlugin { Instance = this, AssemblyPath = "test" });
        Plugins.GetInstance().AvailableDialerPlugins = plugins;
        return this;
    }
}
