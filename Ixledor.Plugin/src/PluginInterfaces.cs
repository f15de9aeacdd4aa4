using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels.Ipc;

namespace Ixledor.Plugin
{
    /// <summary>
    /// What every plugin offers its host.
    /// </summary>
    public interface IPlugin
    {
        string Name { get; }
        Guid GUID { get; }
        void Dispose();
        void SettingChanged(PluginSetting setting);
    }

    /// <summary>
    /// A plugin loaded by the client program.
    /// </summary>
    public interface IClientPlugin : IPlugin
    {
        IClientPluginHost Host { get; set; }
        void Initialize();
    }

    /// <summary>
    /// What the client program offers its plugins.
    /// </summary>
    public interface IClientPluginHost
    {
        IpcServerChannel RegisterServer(Type serverType, string serverName);
        void LogError(IPlugin plugin, object message, Exception exception);
    }

    /// <summary>
    /// A plugin loaded by the service that brings internet adapters of its own.
    /// </summary>
    public interface IDialerPlugin : IPlugin
    {
        IPluginHost Host { get; set; }
        void Initialize();
        List<PluggableAdapter> GetAdapters();
        void OnIdle(bool initialStart);
        void OnClientConnect(int connectedClients);
    }

    /// <summary>
    /// What the service offers its dialer plugins.
    /// </summary>
    public interface IPluginHost
    {
        AvailablePlugins AvailableDialerPlugins { get; set; }
        void FindPlugins();
        void ClosePlugins();
        void ClosePlugins(AvailablePlugins colAvailablePlugins);
        void InitializeSetting(IPlugin plugin, PluginSetting setting);
        void AddOrUpdateSetting(string plugin, PluginSetting setting);
        void AddOrUpdateSetting(IPlugin plugin, PluginSetting setting);
        PluginSetting GetSetting(string plugin, string setting);
        PluginSetting GetSetting(IPlugin plugin, PluginSetting setting);
        void LogError(IPlugin plugin, string message);
        void LogError(IPlugin plugin, string message, Exception exception);
        void LogDebug(IPlugin plugin, string message);
        void LogDebug(IPlugin plugin, string message, Exception exception);
        void LogInfo(IPlugin plugin, string message);
        void LogInfo(IPlugin plugin, string message, Exception exception);
        void AddFirewallEntry(FirewallEntry entry);
        void RemoveFirewallEntry(FirewallEntry entry);
        void OverrideInternetAdapterGuid(string newAdapterGuid);
        string GetFolderCache();
    }

    /// <summary>
    /// Remoting servers that the service registers for plugins and hands out to clients.
    /// </summary>
    public interface IServerPluginHost
    {
        IpcServerChannel RegisterServer(Type serverType, string serverName);
        object GetServerReference(Type serverType, string serverName);
    }
}
