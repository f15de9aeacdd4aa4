using System;
using System.Collections.Generic;

namespace Ixledor.Plugin
{
    /// <summary>
    /// One named setting of a plugin, saved by the host with XmlSerializer.
    /// </summary>
    public class PluginSetting
    {
        public string Name;
        public string Value;
    }

    /// <summary>
    /// The settings of one plugin, keyed by setting name.
    /// </summary>
    public class PluginSettingCollection
    {
        public string guid;
        public string name;
        public Dictionary<string, PluginSetting> settings = new Dictionary<string, PluginSetting>();

        public PluginSettingCollection()
        {
        }

        public PluginSettingCollection(IPlugin plugin)
        {
            guid = plugin.GUID.ToString();
            name = plugin.Name;
        }
    }

    /// <summary>
    /// An adapter that a dialer plugin brings. Medium and Speed below zero mean "not given".
    /// </summary>
    public class PluggableAdapter
    {
        public string GUID;
        public string Name;
        public string Ip;
        public string Mac;
        public int Medium = -1;
        public double Speed = -1;
        public bool hasInternet;
        public bool WarnNoInternet;
        public IDialerPlugin dialerInterface;
        public List<PluginSetting> settings = new List<PluginSetting>();
        public List<string> overriddenGuids = new List<string>();
    }

    public enum FirewallAction
    {
        Allow,
        Block
    }

    public abstract class FirewallRule
    {
    }

    public class FirewallPortRule : FirewallRule
    {
        public int port;
    }

    public class FirewallProtocolRule : FirewallRule
    {
        public int protocol;
    }

    /// <summary>
    /// A firewall entry a plugin asks the NAT for: what to do with the traffic its rules match.
    /// </summary>
    public class FirewallEntry
    {
        public string GUID;
        public FirewallAction action;
        public List<FirewallRule> rules = new List<FirewallRule>();
    }
}
